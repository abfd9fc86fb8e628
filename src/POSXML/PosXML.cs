/*
 * Compiles a PosXML application, which is an XML document, into a compact text code. Compile
 * validates the source against an XSD. For each instruction element, PreencheTabelaParametros
 * reads the schema element's annotations (attribute order, start and end configuration), and then
 * StartElement and SetByteCodeInstrucao append the code and its parameters to COMP_SOURCE.
 * Function and variable names become slot numbers in TAB_FUNCTIONS and TAB_VARIAVEIS. These tables
 * keep their entries across Compile calls until LimpaMemoriaFuncoesVariaveis resets them.
 * TranslateApplication rewrites a document for another schema by matching instructions on their
 * configuration text; the other methods extract pages, fill reply fields and read or write files.
 */
namespace BRIVONOR.POSXML
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.XPath;

    public class PosXML
    {
        /// <summary>
        /// Cap of 256 string variables, checked in FindSetVariable before each new string variable
        /// is counted.
        /// </summary>
        private const int MAXNUMEROVARIAVEISSTRING = 0x100;
        /// <summary>
        /// Size of TAB_FUNCTIONS. FindSetFunction starts at slot 1, so slot 0 is never used and at
        /// most 127 functions get numbers.
        /// </summary>
        private const int NUMEROFUNCOES = 0x80;
        /// <summary>
        /// Size of TAB_VARIAVEIS. Slot 0 is skipped by FindSetVariable, so at most 511 variables
        /// get numbers; the error messages report 0x1ff as the limit for this reason.
        /// </summary>
        private const int NUMEROVARIAVEIS = 0x200;
        /// <summary>
        /// Written before codes and around parameter values by SetByteCodeInstrucao and
        /// StartElement. As an empty string it adds nothing to the output.
        /// </summary>
        private string ASPAS = "";
        /// <summary>
        /// Output buffer for one compilation. Compile empties it before reading and returns its
        /// text at the end.
        /// </summary>
        private StringBuilder COMP_SOURCE = new StringBuilder();
        /// <summary>
        /// Ends every instruction in the output; FIM_VALUE below ends every parameter value.
        /// </summary>
        private string FIM_COMANDO = "\r";
        private string FIM_VALUE = "\n";
        private string language = "";
        /// <summary>
        /// Source position of the node being compiled, copied before each node is handled so that
        /// exceptions thrown from the helpers point at that node.
        /// </summary>
        private int lineNumber;
        private int linePosition;
        /// <summary>
        /// Counts of names placed in the tables. Variables are counted as integer or string by the
        /// type StartElement derives from the instruction code.
        /// </summary>
        private int numFunctions;
        private int numVariablesInteger;
        private int numVariablesString;
        /// <summary>
        /// Slot index = the number emitted for a function name. Names fill slots in order from 1,
        /// so the first empty slot marks the end of the used part.
        /// </summary>
        private string[] TAB_FUNCTIONS = new string[NUMEROFUNCOES];
        /// <summary>
        /// Same scheme as TAB_FUNCTIONS for variable names. Integer and string variables share
        /// these slots.
        /// </summary>
        private string[] TAB_VARIAVEIS = new string[NUMEROVARIAVEIS];
        private string WHITE_SPACE = "";

        /// <summary>
        /// Only "pt-br" and "en" are recognised anywhere in the class; with any other language, the
        /// root, page and attribute names used below stay empty.
        /// </summary>
        public PosXML()
        {
            this.language = "pt-br";
        }

        public PosXML(string language)
        {
            this.language = language;
        }

        public int GetNumberOfVariablesInteger
        {
            get
            {
                return this.numVariablesInteger;
            }
        }

        public int GetNumberOfVariablesString
        {
            get
            {
                return this.numVariablesString;
            }
        }

        public int GetNumberOfMaxVariables
        {
            get
            {
                return NUMEROVARIAVEIS;
            }
        }

        public int GetNumberOfFunctions
        {
            get
            {
                return this.numFunctions;
            }
        }

        public int GetNumberOfMaxFunctions
        {
            get
            {
                return NUMEROFUNCOES;
            }
        }

        /// <summary>
        /// Forgets every function and variable slot. Without this call, a later Compile keeps
        /// numbering on top of the names from earlier sources.
        /// </summary>
        public void LimpaMemoriaFuncoesVariaveis()
        {
            this.TAB_VARIAVEIS = new string[NUMEROVARIAVEIS];
            this.TAB_FUNCTIONS = new string[NUMEROFUNCOES];
            this.numVariablesInteger = 0;
            this.numVariablesString = 0;
            this.numFunctions = 0;
        }

        /// <summary>
        /// Appends the name of every top-level page to tags, comma-separated, and returns the page
        /// count.
        /// </summary>
        public int AnalisaTagsPosXML(string caminhoApp, ref string tags)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, loading the file fetches no external DTDs or entities.
            document.XmlResolver = null;
            document.Load(caminhoApp);
            int numPaginas = 0;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
            nsmgr.AddNamespace("posxml", "http://tempuri.org/posxml.xsd");
            string xpath = "";
            if (this.language == "pt-br")
            {
                xpath = "posxml:pagina";
            }
            else if (this.language == "en")
            {
                xpath = "posxml:page";
            }
            // Only direct children of the root that carry the schema namespace are counted. For
            // example, pages "menu" and "venda" with tags starting as "" give "menu,venda" and a
            // return value of 2.
            foreach (XmlElement pagina in document.DocumentElement.SelectNodes(xpath, nsmgr))
            {
                if (this.language == "pt-br")
                {
                    tags = tags + pagina.Attributes["nome"].Value + ",";
                }
                else if (this.language == "en")
                {
                    tags = tags + pagina.Attributes["name"].Value + ",";
                }

                numPaginas++;
            }
            // Drops the comma after the last name. When no page was found, tags is left exactly as
            // passed in.
            if (numPaginas > 0)
                tags = tags.Remove(tags.Length - 1);
            return numPaginas;
        }

        public string Compile(string _xmlsource)
        {
            return this.Compile(_xmlsource, "");
        }

        public string Compile(string _xmlsource, string schemaPath)
        {
            XmlTextReader schemaReader = null;
            StringReader schemaInput = null;
            if (schemaPath == "")
            {
                // The default schema is an embedded resource named after the assembly plus
                // ".POSXML.posxml.xsd". Its whole text is read into a string before the stream is
                // disposed.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetName().Name + ".POSXML.posxml.xsd"))
                {
                    schemaInput = new StringReader(this.OpenFileString("", stream));
                }
            }
            else
            {
                schemaInput = new StringReader(this.OpenFileString(schemaPath));
            }
            schemaReader = new XmlTextReader(schemaInput);
            string inicioRaiz = "";
            if (this.language == "pt-br")
            {
                inicioRaiz = "<aplicativoposxml xmlns=\"http://tempuri.org/posxml.xsd\">";
            }
            else if (this.language == "en")
            {
                inicioRaiz = "<posxmlapplication xmlns=\"http://tempuri.org/posxml.xsd\">";
            }
            // A fragment such as a single page is wrapped in the language's root element so it can
            // be validated. The match is on this exact text, so a root start tag written in any
            // other way counts as absent.
            if (_xmlsource.IndexOf(inicioRaiz) == -1)
            {
                _xmlsource = _xmlsource.Insert(0, inicioRaiz);
                if (this.language == "pt-br")
                {
                    _xmlsource = _xmlsource.Insert(_xmlsource.Length, "</aplicativoposxml>");
                }
                else if (this.language == "en")
                {
                    _xmlsource = _xmlsource.Insert(_xmlsource.Length, "</posxmlapplication>");
                }
            }
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CloseInput = true;
            settings.IgnoreComments = true;
            // A null target namespace lets the namespace be taken from the schema itself.
            settings.Schemas.Add(null, schemaReader);
            settings.ValidationType = ValidationType.Schema;
            // ValidationType.Schema populates validatingReader.SchemaInfo, which PreencheTabelaParametros
            // needs to read each element's annotations.
            settings.ValidationFlags = XmlSchemaValidationFlags.ProcessSchemaLocation;
            StringReader sourceInput = new StringReader(_xmlsource);
            XmlTextReader sourceTextReader = new XmlTextReader(sourceInput);
            // As for the page scan, no external resources are resolved while the source is read.
            sourceTextReader.XmlResolver = null;
            XmlReader validatingReader = XmlReader.Create(sourceTextReader, settings);
            // Only the output is cleared here. The function and variable tables keep their slots
            // from earlier calls.
            this.COMP_SOURCE.Remove(0, this.COMP_SOURCE.Length);
            try
            {
                while (validatingReader.Read())
                {
                    // XmlTextReader keeps the real line and column of the text being read; they
                    // are stored for the error messages of the helpers.
                    this.lineNumber = sourceTextReader.LineNumber;
                    this.linePosition = sourceTextReader.LinePosition;
                    switch (validatingReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                string key = validatingReader.Name;
                                // The root and page elements only group instructions and emit no
                                // code themselves. Every other element is an instruction.
                                if ((((key != "aplicativoposxml") && (key != "pagina")) && (key != "posxmlapplication")) && (key != "page"))
                                {
                                    string[] configuracaoInstrucao = new string[4];
                                    // Sized by the element's attribute count.
                                    // PreencheTabelaParametros fills it in the order that the
                                    // schema's attribute list gives.
                                    string[] tabelaParametros = new string[validatingReader.AttributeCount];
                                    this.PreencheTabelaParametros(key, ref tabelaParametros, ref configuracaoInstrucao, validatingReader, false);
                                    this.StartElement(key, tabelaParametros, configuracaoInstrucao);
                                }
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                // End tags reach here only for elements written with a closing
                                // tag; a self-closed element produces no EndElement node, so no
                                // end code is emitted for it. An end node has no attributes, so
                                // only the end configuration's code is written.
                                string key = "/" + validatingReader.Name;
                                if ((((key != "/aplicativoposxml") && (key != "/pagina")) && (key != "/posxmlapplication")) && (key != "/page"))
                                {
                                    string[] configuracaoInstrucao = new string[4];
                                    string[] tabelaParametros = new string[validatingReader.AttributeCount];
                                    this.PreencheTabelaParametros(key, ref tabelaParametros, ref configuracaoInstrucao, validatingReader, true);
                                    this.StartElement(key, tabelaParametros, configuracaoInstrucao);
                                }
                                break;
                            }
                    }
                }
                return this.COMP_SOURCE.ToString();
            }
            catch (XmlSchemaException exception)
            {
                // Schema validation errors are rethrown as XmlException with their position, so
                // callers see one exception type for both malformed and invalid sources.
                throw new XmlException(exception.Message, exception, exception.LineNumber, exception.LinePosition);
            }
        }

        /// <summary>
        /// Turns each four-char escape "\xHH" into one char with that byte value and copies every
        /// other char unchanged.
        /// </summary>
        private string ConvertLiteralByteToByte(string source)
        {
            int posicao = 0;
            string mensagemErro = "Erro no byte especificado na string";
            int numEscapes = 0;
            char[] saida;
            try
            {
                while (posicao != -1)
                {
                    posicao = source.IndexOf(@"\x", posicao);
                    if (posicao != -1)
                    {
                        posicao++;
                        numEscapes++;
                    }
                }
                // Each escape shrinks from four chars to one, so three are dropped per escape. For
                // example, "ab\x0Dc" (7 chars, 1 escape) gives 4 chars: a, b, char 13, c.
                int tamanhoSaida = source.Length - (numEscapes * 3);
                saida = new char[tamanhoSaida];
                char[] hex = new char[] { '\0', '\0' };
                int index = 0;
                int posEscape = 0;
                while (index < tamanhoSaida)
                {
                    // Chars are consumed from the front of the working copy: an escape there
                    // becomes its byte, any other char is copied as it is.
                    posEscape = source.IndexOf(@"\x");
                    // A position of 0 means the working copy starts with an escape. A position of
                    // -1 or any later position means its first char is plain text and is copied as
                    // it is.
                    if (posEscape == 0)
                    {
                        if ((source[posEscape] == '\\') && (source[posEscape + 1] == 'x'))
                        {
                            hex[0] = source[posEscape + 2];
                            hex[1] = source[posEscape + 3];
                            string s = Convert.ToString(hex[0]) + Convert.ToString(hex[1]);
                            // A non-hex digit, or an escape cut short at the end of the string,
                            // throws here or on the index above. The catch below turns either case
                            // into an XmlException at the current source position.
                            byte valor = byte.Parse(s, NumberStyles.HexNumber);
                            source = source.Remove(posEscape, 4);
                            saida[index] = (char) valor;
                        }
                    }
                    else
                    {
                        saida[index] = source[0];
                        source = source.Remove(0, 1);
                    }
                    index++;
                }
            }
            catch
            {
                throw new XmlException(mensagemErro, null, this.lineNumber, this.linePosition);
            }
            return new string(saida);
        }

        /// <summary>
        /// Returns the slot of a function name, claiming the first empty slot when the name is new.
        /// For example, "menu" then "venda" then "menu" again give 1, 2, 1.
        /// </summary>
        private int FindSetFunction(string _function)
        {
            for (int i = 1; i < NUMEROFUNCOES; i++)
            {
                if (this.TAB_FUNCTIONS[i] == _function)
                {
                    return i;
                }
                if (this.TAB_FUNCTIONS[i] == null)
                {
                    this.TAB_FUNCTIONS[i] = _function;
                    this.numFunctions++;
                    return i;
                }
            }
            string message = "";
            // The scan ends here only when slots 1 to 127 all hold other names.
            if (this.TAB_FUNCTIONS[0x7f] != null)
            {
                message = string.Format("Max number of functions exceeded in the function '{0}'! ( Total:{1} of {2})", _function, this.numFunctions, 0x7f);
            }
            throw new XmlException(message, null, this.lineNumber, this.linePosition);
        }

        /// <summary>
        /// Resolves a variable reference to its slot number as text. A leading "!" marks a
        /// reference, and a trailing "[i]" or "[$(v)]" adds an index suffix. For example, with v in
        /// slot 5 and i in slot 2, "v[3]" gives "5. 3" and "!v[$(i)]" gives "5.$&amp;2".
        /// </summary>
        private string FindSetVariable(string _variable, bool alocarSeNaoExistir, int type)
        {
            int numeroVariavel;
            bool referencia = false;
            bool temIndice = false;
            bool indiceEmVariavel = false;
            string indiceVetor = "";
            // Replace removes every "!" in the name, not only the first one.
            if (_variable[0] == '!')
            {
                referencia = true;
                _variable = _variable.Replace("!", "");
            }
            // The index text is the part between the first "[" and the last char, and the name
            // keeps only what comes before "[".
            if (_variable.IndexOf('[') != -1)
            {
                temIndice = true;
                indiceVetor = _variable.Substring(_variable.IndexOf('[') + 1);
                indiceVetor = indiceVetor.Remove(indiceVetor.Length - 1);
                _variable = _variable.Remove(_variable.IndexOf('['));
                // "$(i)" loses its "$(" and ")". The index variable is then only looked up, never
                // allocated, so an undeclared index variable throws "not declared".
                if (indiceVetor[0] == '$')
                {
                    indiceEmVariavel = true;
                    indiceVetor = indiceVetor.Remove(0, 2);
                    indiceVetor = indiceVetor.Remove(indiceVetor.Length - 1);
                    indiceVetor = this.FindSetVariable(indiceVetor, false, type);
                }
            }
            // A match is found before any empty slot, because slots fill in order, so each name
            // gets one slot. When allocation is not allowed, the scan runs on to slot 511 and ends
            // in the exception below.
            for (numeroVariavel = 1; numeroVariavel < NUMEROVARIAVEIS; numeroVariavel++)
            {
                if (this.TAB_VARIAVEIS[numeroVariavel] == _variable)
                {
                    if (!temIndice)
                    {
                        return numeroVariavel.ToString();
                    }
                    if (indiceEmVariavel)
                    {
                        if (!referencia)
                        {
                            return numeroVariavel.ToString() + ".$ " + indiceVetor;
                        }
                        return numeroVariavel.ToString() + ".$&" + indiceVetor;
                    }
                    if (!referencia)
                    {
                        return numeroVariavel.ToString() + ". " + indiceVetor;
                    }
                    return numeroVariavel.ToString() + ".&" + indiceVetor;
                }
                // On allocation, only the bare slot number is returned, even when the declared
                // name carried an index. For example, declaring "v[10]" stores "v" and returns its
                // slot.
                if (alocarSeNaoExistir && (this.TAB_VARIAVEIS[numeroVariavel] == null))
                {
                    this.TAB_VARIAVEIS[numeroVariavel] = _variable;
                    // Type 0 counts an integer variable and type 1 a string variable; any other
                    // type counts in neither total.
                    if (type == 0)
                    {
                        this.numVariablesInteger++;
                    }
                    if (type == 1)
                    {
                        // The check runs before the increment, so the 257th string variable
                        // throws.
                        if (this.numVariablesString >= MAXNUMEROVARIAVEISSTRING)
                        {
                            string message = "Max number of variables string exceeded in the variable '{0}'! (Int:{1} String:{2} Total:{3} of {4})";
                            object[] args = new object[] { _variable, this.numVariablesInteger, this.numVariablesString, this.numVariablesInteger + this.numVariablesString, 0x1ff };
                            throw new XmlException(string.Format(message, args), null, this.lineNumber, this.linePosition);
                        }
                        this.numVariablesString++;
                    }
                    return numeroVariavel.ToString();
                }
            }
            string mensagem = "";
            // A full last slot means the table ran out; otherwise the name was just not declared.
            // With an unknown language, the message stays empty.
            if (this.TAB_VARIAVEIS[0x1ff] != null)
            {
                string formato = "Max number of variables exceeded in the variable '{0}'! (Int:{1} String:{2} Total:{3} of {4})";
                object[] argumentos = new object[] { _variable, this.numVariablesInteger, this.numVariablesString, this.numVariablesInteger + this.numVariablesString, 0x1ff };
                mensagem = string.Format(formato, argumentos);
            }
            else if (this.language == "pt-br")
            {
                mensagem = string.Format("Váriavel {0} não declarada!", _variable);
            }
            else if (this.language == "en")
            {
                mensagem = string.Format("Variable {0} not declared!", _variable);
            }
            throw new XmlException(mensagem, null, this.lineNumber, this.linePosition);
        }

        public string InstrucoesPosXMLAutoComplete()
        {
            return "";
        }

        /// <summary>
        /// Cuts one page out of the file text by exact search for its start tag, up to the first
        /// end tag after it. A start tag that is not found makes Remove throw, and the method then
        /// returns "".
        /// </summary>
        public string OpenAplicativo(string filename, string tag)
        {
            string aplicativo = this.OpenFileString(filename);
            string pagina = "";
            string inicioPagina = "";
            string fimPagina = "";
            if (this.language == "pt-br")
            {
                inicioPagina = "<pagina nome=\"" + tag + "\">";
                fimPagina = "</pagina>";
            }
            else if (this.language == "en")
            {
                inicioPagina = "<page name=\"" + tag + "\">";
                fimPagina = "</page>";
            }
            try
            {
                int index = aplicativo.IndexOf(inicioPagina, 0);
                pagina = aplicativo.Remove(0, index);
                int startIndex = pagina.IndexOf(fimPagina, 0) + fimPagina.Length;
                pagina = pagina.Remove(startIndex, pagina.Length - startIndex);
            }
            catch
            {
                return "";
            }
            return pagina;
        }

        public string[] OpenFileArray(string filename)
        {
            return this.OpenFileArray(filename, null);
        }

        public string[] OpenFileArray(string filename, Stream _rstr)
        {
            string[] linhas = new string[0xffff];
            FileInfo info = null;
            StreamReader reader = null;
            if (_rstr == null)
            {
                info = new FileInfo(filename);
                reader = info.OpenText();
            }
            else
            {
                reader = new StreamReader(_rstr);
            }
            int index = 0;
            if (reader != null)
            {
                index = 0;
                linhas[index++] = reader.ReadLine();
                while (linhas[index - 1] != null)
                {
                    linhas[index++] = reader.ReadLine();
                    if (index >= 0xffff)
                    {
                        break;
                    }
                }
                // Closing the StreamReader also closes a Stream passed in by the caller.
                reader.Close();
                // Copies only the filled entries, so the result length equals the count read,
                // including the closing null.
                string[] resultado = new string[index];
                for (int i = 0; i < index; i++)
                {
                    resultado[i] = linhas[i];
                }
                return resultado;
            }
            return linhas;
        }

        public string OpenFileString(string filename)
        {
            return this.OpenFileString(filename, null);
        }

        /// <summary>
        /// Reads lines the same way as OpenFileArray and joins them with Environment.NewLine. The
        /// closing null adds one more empty line, so lines "a" and "b" give "a", newline, "b",
        /// newline, newline.
        /// </summary>
        public string OpenFileString(string filename, Stream s)
        {
            FileInfo info = null;
            StreamReader reader = null;
            string[] linhas = new string[0xffff];
            StringBuilder builder = new StringBuilder();
            if (s == null)
            {
                info = new FileInfo(filename);
                reader = info.OpenText();
            }
            else
            {
                reader = new StreamReader(s);
            }
            int index = 0;
            if (reader != null)
            {
                index = 0;
                linhas[index++] = reader.ReadLine();
                while (linhas[index - 1] != null)
                {
                    linhas[index++] = reader.ReadLine();
                    if (index >= 0xffff)
                    {
                        break;
                    }
                }
                reader.Close();
                // AppendFormat writes a null line as empty text, so the last entry contributes
                // only a newline.
                for (int i = 0; i < index; i++)
                {
                    builder.AppendFormat("{0}{1}", linhas[i], Environment.NewLine);
                }
                return builder.ToString();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the instruction's settings from the schema element's appinfo annotations: item 0
        /// is the comma-separated attribute names in parameter order, item 1 is the start
        /// configuration, and item 2 is the end configuration. Both configurations are split on ';'
        /// into code, no-trailing-space, function and variable-declaration flags.
        /// </summary>
        private void PreencheTabelaParametros(string instructionName, ref string[] tabelaParametros, ref string[] configuracaoInstrucao, XmlReader reader, bool isEndElement)
        {
            string markup = "";
            string configuracao = "";
            int index = 0;
            if (!isEndElement)
            {
                try
                {
                    // An element with no item 0 annotation has no parameters. The failure is
                    // ignored and markup stays empty.
                    markup = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[0]).Markup[0].OuterXml;
                }
                catch
                {
                }
                // The configuration is taken from the markup's OuterXml, which writes < and > as
                // entities. Unescaping them below restores codes containing those chars, such as
                // ">", which StartElement reads as the string type.
                configuracao = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[1]).Markup[0].OuterXml;
                configuracao = configuracao.Replace("&gt;", ">");
                configuracao = configuracao.Replace("&lt;", "<");
                // For example, the text "a;false;true;false" splits into the four entries used by
                // SetByteCodeInstrucao.
                configuracaoInstrucao = configuracao.Split(new char[] { ';' });
            }
            else
            {
                configuracao = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[2]).Markup[0].OuterXml;
                configuracao = configuracao.Replace("&gt;", ">");
                configuracao = configuracao.Replace("&lt;", "<");
                configuracaoInstrucao = configuracao.Split(new char[] { ';' });
            }
            if (markup != "")
            {
                string[] atributos = markup.Split(new char[] { ',' });
                foreach (string atributo in atributos)
                {
                    // Attributes are read by the names listed in the schema, not in the order they
                    // appear in the source. Each value then has its "\xHH" escapes turned into
                    // bytes.
                    reader.MoveToAttribute(atributo);
                    tabelaParametros[index] = this.ConvertLiteralByteToByte(reader.Value);
                    index++;
                }
            }
        }

        /// <summary>
        /// Fills the page with an authorizer reply such as &lt;confirma&gt; "valor=10,00","nome=ANA":
        /// each [campo] of the page becomes its valor. An empty page gives "".
        /// </summary>
        public string JuntaPosXmlPrintComComaDelimited(string pagina, string retReceptor)
        {
            if (pagina == "")
            {
                return "";
            }
            // Each quoted item is read from one quote to the next. Text between items, such as the
            // separating commas, is skipped, and commas inside quotes stay part of the value.
            int inicio = retReceptor.IndexOf('"');
            while (inicio != -1)
            {
                int fim = retReceptor.IndexOf('"', inicio + 1);
                string item = retReceptor.Substring(inicio + 1, fim - inicio - 1);
                int igual = item.IndexOf('=');
                if (igual != -1)
                {
                    // Every "[name]" in the page is replaced, with the value XML-escaped because
                    // the page is XML text. Items without "=" are ignored.
                    pagina = pagina.Replace("[" + item.Substring(0, igual) + "]", this.ReplaceReservedXmlCharacters(item.Substring(igual + 1)));
                }
                inicio = retReceptor.IndexOf('"', fim + 1);
            }
            return pagina;
        }

        /// <summary>
        /// Escapes the five reserved XML chars.
        /// </summary>
        public string ReplaceReservedXmlCharacters(string source)
        {
            string str = source;
            // "&" goes first so the entities added by the later replacements are not escaped
            // again. For example, "<a&b>" becomes "&lt;a&amp;b&gt;".
            str = str.Replace("&", "&amp;");
            str = str.Replace("<", "&lt;");
            str = str.Replace(">", "&gt;");
            str = str.Replace("'", "&apos;");
            return str.Replace("\"", "&quot;");
        }

        /// <summary>
        /// Rewrites a document written against one schema with the element and attribute names of
        /// another schema. Each instruction is matched by its start configuration text in the
        /// source schema's annotation.
        /// </summary>
        public string TranslateApplication(string xmlSource, string sourceSchemaPath, string newSchemaPath)
        {
            XmlTextReader schemaReader = null;
            StringReader schemaInput = null;
            StringBuilder builder = new StringBuilder();
            schemaInput = new StringReader(this.OpenFileString(sourceSchemaPath));
            schemaReader = new XmlTextReader(schemaInput);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CloseInput = true;
            settings.IgnoreComments = false;
            settings.Schemas.Add(null, schemaReader);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags = XmlSchemaValidationFlags.ProcessSchemaLocation;
            StringReader sourceInput = new StringReader(xmlSource);
            XmlTextReader sourceTextReader = new XmlTextReader(sourceInput);
            sourceTextReader.XmlResolver = null;
            XmlReader reader = XmlReader.Create(sourceTextReader, settings);
            XPathDocument newSchema = new XPathDocument(newSchemaPath);
            XPathNavigator navigator = newSchema.CreateNavigator();

            // From each schema, the first three distinct "name" values found as the first
            // attribute of a node, in document order, are collected. Index 0 is used as the root
            // element name, 1 as the page element name and 2 as the page's name attribute.
            StringReader namesInput = new StringReader(this.OpenFileString(newSchemaPath));
            XmlReader namesReader = XmlReader.Create(namesInput);
            int count = 0;
            string[] newNames = new string[3];
            while (namesReader.Read())
            {
                if (namesReader.AttributeCount != 0)
                {
                    namesReader.MoveToAttribute(0);
                    // A value equal to the one just stored is skipped, so a repeat of the previous
                    // name does not take a slot.
                    if ((namesReader.Name == "name") && (newNames[(count == 0) ? 0 : (count - 1)] != namesReader.Value))
                    {
                        newNames[count++] = namesReader.Value;
                        if (count > 2)
                        {
                            break;
                        }
                    }
                }
            }

            namesInput = new StringReader(this.OpenFileString(sourceSchemaPath));
            namesReader = XmlReader.Create(namesInput);
            count = 0;
            string[] sourceNames = new string[3];
            while (namesReader.Read())
            {
                if (namesReader.AttributeCount != 0)
                {
                    namesReader.MoveToAttribute(0);
                    if ((namesReader.Name == "name") && (sourceNames[(count == 0) ? 0 : (count - 1)] != namesReader.Value))
                    {
                        sourceNames[count++] = namesReader.Value;
                        if (count > 2)
                        {
                            break;
                        }
                    }
                }
            }

            // Comments are kept here because IgnoreComments is false, unlike in Compile.
            while (reader.Read())
            {
                string markup = "";
                string configuracao = "";
                string newAttributes = "";
                string newConfiguracao = "";
                string newElementName = "";
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // The root keeps the source element's namespace URI under the new root
                        // name.
                        if (reader.Name == sourceNames[0])
                        {
                            builder.Append(string.Format("<{0} xmlns=\"{1}\">", newNames[0], reader.NamespaceURI));
                        }
                        else if (reader.Name == sourceNames[1])
                        {
                            // The page's first attribute value is carried over under the new
                            // schema's attribute name.
                            reader.MoveToAttribute(0);
                            builder.Append(string.Format("<{0} {1}=\"{2}\">", newNames[1], newNames[2], reader.Value));
                        }
                        else
                        {
                            try
                            {
                                markup = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[0]).Markup[0].OuterXml;
                            }
                            catch
                            {
                            }
                            configuracao = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[1]).Markup[0].OuterXml;
                            // Searches the new schema from the root: it goes past the first
                            // xs:group, then visits each xs:element after it. It takes the
                            // element's first attribute as its name, its first appinfo as its
                            // attribute list and the node two siblings further as its
                            // configuration, and stops at the first configuration equal to the
                            // source one. Both sides are compared as escaped markup.
                            navigator.MoveToRoot();
                            navigator.MoveToFollowing("group", "http://www.w3.org/2001/XMLSchema");
                            while (navigator.MoveToFollowing("element", "http://www.w3.org/2001/XMLSchema"))
                            {
                                navigator.MoveToFirstAttribute();
                                newElementName = navigator.Value;
                                navigator.MoveToFollowing("appinfo", "http://www.w3.org/2001/XMLSchema");
                                newAttributes = navigator.InnerXml;
                                navigator.MoveToNext();
                                navigator.MoveToNext();
                                newConfiguracao = navigator.InnerXml;
                                if (newConfiguracao == configuracao)
                                {
                                    break;
                                }
                            }
                            if (markup != "")
                            {
                                builder.Append(string.Format("<{0} ", newElementName));
                                string[] sourceAttributes = markup.Split(new char[] { ',' });
                                string[] targetAttributes = newAttributes.Split(new char[] { ',' });
                                // Attributes are mapped by position: the i-th name in the source
                                // list becomes the i-th name in the target list. Values are
                                // re-escaped because reader.Value gives them unescaped.
                                for (int i = 0; i < sourceAttributes.Length; i++)
                                {
                                    reader.MoveToAttribute(sourceAttributes[i]);
                                    builder.Append(string.Format("{0}=\"{1}\" ", targetAttributes[i], this.ReplaceReservedXmlCharacters(reader.Value)));
                                }
                                // Instructions with code "I", "V" or "l" are written as open tags
                                // so that their children and end tag follow. Every other
                                // instruction with attributes is self-closed.
                                string instrucao = configuracao.Split(new char[] { ';' })[0];
                                if ((instrucao == "I") || (instrucao == "V") || (instrucao == "l"))
                                {
                                    builder.Append(">");
                                }
                                else
                                {
                                    builder.Append("/>");
                                }
                            }
                            else
                            {
                                // An element without attributes is self-closed unless the source
                                // gives it an end tag, which is written when it is read.
                                builder.Append(string.Format(reader.IsEmptyElement ? "<{0} />" : "<{0}>", newElementName));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (reader.Name == sourceNames[0])
                        {
                            builder.Append(string.Format("</{0}>", newNames[0]));
                        }
                        else if (reader.Name == sourceNames[1])
                        {
                            builder.Append(string.Format("</{0}>", newNames[1]));
                        }
                        else
                        {
                            // The end node goes through the same lookup by the start configuration
                            // (item 1) to find the new element name for its closing tag.
                            try
                            {
                                markup = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[0]).Markup[0].OuterXml;
                            }
                            catch
                            {
                            }
                            configuracao = ((XmlSchemaAppInfo) reader.SchemaInfo.SchemaElement.Annotation.Items[1]).Markup[0].OuterXml;
                            navigator.MoveToRoot();
                            navigator.MoveToFollowing("group", "http://www.w3.org/2001/XMLSchema");
                            while (navigator.MoveToFollowing("element", "http://www.w3.org/2001/XMLSchema"))
                            {
                                navigator.MoveToFirstAttribute();
                                newElementName = navigator.Value;
                                navigator.MoveToFollowing("appinfo", "http://www.w3.org/2001/XMLSchema");
                                newAttributes = navigator.InnerXml;
                                navigator.MoveToNext();
                                navigator.MoveToNext();
                                newConfiguracao = navigator.InnerXml;
                                if (newConfiguracao == configuracao)
                                {
                                    break;
                                }
                            }
                            builder.Append(string.Format("</{0}>", newElementName));
                        }
                        break;

                    case XmlNodeType.Comment:
                        builder.Append(string.Format("<!-- {0} -->", reader.Value));
                        break;

                    // Text and whitespace between elements are copied through by their Value.
                    default:
                        builder.Append(reader.Value);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Overwrites the file as UTF-16 with a byte order mark, one line per entry. A null entry
        /// writes an empty line.
        /// </summary>
        public void SaveDataArray(string filename, string[] MyString)
        {
            StreamWriter writer = new StreamWriter(filename, false, Encoding.Unicode);
            foreach (string str in MyString)
            {
                writer.WriteLine(str);
            }
            writer.Close();
        }

        /// <summary>
        /// Overwrites the file with the text as UTF-16; the overload below takes the encoding from
        /// the caller.
        /// </summary>
        public void SaveDataString(string filename, string MyString)
        {
            StreamWriter writer = new StreamWriter(filename, false, Encoding.Unicode);
            writer.Write(MyString);
            writer.Close();
        }

        public void SaveDataString(string filename, string MyString, Encoding encoding)
        {
            StreamWriter writer = new StreamWriter(filename, false, encoding);
            writer.Write(MyString);
            writer.Close();
        }

        /// <summary>
        /// Writes the instruction code to the output and returns the function and declaration flags
        /// through the ref parameters.
        /// </summary>
        private void SetByteCodeInstrucao(ref bool flagFunction, ref bool declaracaoVariavel, string[] configuracaoInstrucao)
        {
            // Convert.ToBoolean accepts "True" or "False" in any letter case and throws
            // FormatException on other text, so every configuration needs four fields of this
            // form.
            bool semEspacoFinal = Convert.ToBoolean(configuracaoInstrucao[1]);
            flagFunction = Convert.ToBoolean(configuracaoInstrucao[2]);
            declaracaoVariavel = Convert.ToBoolean(configuracaoInstrucao[3]);
            // A code such as "\xHH" is turned into its byte here, in place, so StartElement's
            // later "m" and ">" checks see the converted code.
            if (((configuracaoInstrucao[0].Length != 1) && (configuracaoInstrucao[0][0] == '\\')) && (configuracaoInstrucao[0][1] == 'x'))
            {
                configuracaoInstrucao[0] = this.ConvertLiteralByteToByte(configuracaoInstrucao[0]);
            }
            // With ASPAS and WHITE_SPACE both empty, both branches write just the code.
            if (semEspacoFinal)
            {
                this.COMP_SOURCE.AppendFormat("{0}{1}", this.ASPAS, configuracaoInstrucao[0]);
            }
            else
            {
                this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}", new object[] { this.ASPAS, configuracaoInstrucao[0], this.ASPAS, this.WHITE_SPACE });
            }
        }

        /// <summary>
        /// Emits one instruction: the code, each parameter followed by FIM_VALUE, and then
        /// FIM_COMANDO. For example, code C with attributes "10" and "$(x)", where x is in slot 3,
        /// gives "C10\n$(3)\n\r".
        /// </summary>
        private void StartElement(string _elemento, string[] _val_attrib, string[] configuracaoInstrucao)
        {
            bool flagFunction = false;
            bool declaracaoVariavel = false;
            int numParametro = 0;
            int type = -1;
            this.SetByteCodeInstrucao(ref flagFunction, ref declaracaoVariavel, configuracaoInstrucao);
            // Code "m" marks integer variables (type 0) and ">" marks string variables (type 1).
            // Any other code leaves -1, so variables it declares count in neither total.
            if (configuracaoInstrucao[0] == "m")
            {
                type = 0;
            }
            if (configuracaoInstrucao[0] == ">")
            {
                type = 1;
            }
            if (_val_attrib.Length > 0)
            {
                bool declarando = false;
                foreach (string valor in _val_attrib)
                {
                    bool isVariavel = false;
                    string _variable = valor;
                    // "$(name)" needs at least four chars; the name between the parentheses is
                    // looked up as a variable.
                    if (((valor.Length >= 4) && (valor[0] == '$')) && ((valor[1] == '(') && (valor[valor.Length - 1] == ')')))
                    {
                        _variable = valor.Remove(0, 2);
                        _variable = _variable.Remove(_variable.Length - 1);
                        isVariavel = true;
                    }
                    // For a declaring instruction, every parameter after the first is a new
                    // variable name. Once set, declarando stays true for the rest of this element.
                    if (declaracaoVariavel && (numParametro != 0))
                    {
                        isVariavel = true;
                        declarando = true;
                    }
                    if (numParametro == 0)
                    {
                        if (!isVariavel)
                        {
                            if (flagFunction)
                            {
                                this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}", new object[] { this.FindSetFunction(valor), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                            }
                            else
                            {
                                this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}", new object[] { valor, this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                            }
                        }
                        else if (!declarando)
                        {
                            // The first parameter is only ever looked up here, never allocated,
                            // because declarando can be true only for later parameters.
                            this.COMP_SOURCE.AppendFormat("$({0}){1}{2}{3}{4}", new object[] { this.FindSetVariable(_variable, declarando, type), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                        }
                        else
                        {
                            this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}", new object[] { this.FindSetVariable(_variable, declarando, type), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                        }
                    }
                    else if (!isVariavel)
                    {
                        if (flagFunction)
                        {
                            this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}{5}", new object[] { this.ASPAS, this.FindSetFunction(valor), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                        }
                        else
                        {
                            this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}{5}", new object[] { this.ASPAS, valor, this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                        }
                    }
                    else if (!declarando)
                    {
                        this.COMP_SOURCE.AppendFormat("{0}$({1}){2}{3}{4}{5}", new object[] { this.ASPAS, this.FindSetVariable(_variable, declarando, type), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                    }
                    else
                    {
                        this.COMP_SOURCE.AppendFormat("{0}{1}{2}{3}{4}{5}", new object[] { this.ASPAS, this.FindSetVariable(_variable, declarando, type), this.ASPAS, this.WHITE_SPACE, this.FIM_VALUE, this.WHITE_SPACE });
                    }
                    numParametro++;
                }
            }
            // Ends the instruction. An end element without parameters produces only its code and
            // this terminator.
            this.COMP_SOURCE.AppendFormat("{0}{1}", this.FIM_COMANDO, this.WHITE_SPACE);
        }
    }
}
