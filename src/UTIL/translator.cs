/*
 * Converts between a comma-delimited record, an ISO 8583 message and a filled-in text template,
 * driven by an expression string of brace-delimited rules. Converter picks the direction:
 * comma-delimited input becomes a formatted ISO 8583 message, and ISO 8583 input becomes text. Any
 * other pair of protocols returns an empty string. Both paths split the expression on '}' and use
 * the Iso8583MessageFormatter passed in, one to format and one to parse, with 2048-byte contexts.
 * Malformed expressions and formatter errors surface as plain Exceptions.
 */
using System;
using System.Collections.Generic;
using Trx.Messaging.Iso8583;
using Trx.Messaging;
using Trx.Utilities;

namespace BRIVONOR.UTIL
{
    public class translator
    {
        public enum TIPOPROTOCOLO { COMMADELIMITED, FORMATTEDSTRING,ISO8583}
        
        public string Converter(TIPOPROTOCOLO entrada, TIPOPROTOCOLO saida, string buffer,string expression,Iso8583MessageFormatter formatter)
        {
            string dadosparaenviar = "";

            if (entrada == TIPOPROTOCOLO.COMMADELIMITED && saida == TIPOPROTOCOLO.ISO8583)
            {
                dadosparaenviar = CommaDelimitedtoISO8583(buffer, expression, formatter);
            }

            if (entrada == TIPOPROTOCOLO.ISO8583 && saida == TIPOPROTOCOLO.FORMATTEDSTRING)
            {
                dadosparaenviar = ISO8583toFormattedString(buffer, expression, formatter);
            }
            
            return dadosparaenviar;
        }

        /// <summary>
        /// Each rule has the form {x=y}, and rules are written back to back with nothing between
        /// them, because the first character of each piece is dropped as the opening brace. {i=n}
        /// creates the message with the type code from comma field n and must come before the other
        /// rules. {a=b} copies comma field a into ISO field b. {s=b:c-d,...} builds ISO field b as
        /// a nested message whose subfield d comes from comma field c. E.g. "{i=0}{3=2}" with
        /// record "200,x,y,4111" gives a type 200 message with field 2 = "4111".
        /// </summary>
        private string CommaDelimitedtoISO8583(string buffer, string expression, Iso8583MessageFormatter formatter)
        {
            string[] _fields = buffer.Split(',');

            string[] expressions = expression.Split(new char[] { '}' }, StringSplitOptions.RemoveEmptyEntries);

            FrameworkEncoding.GetInstance().Encoding = System.Text.Encoding.Default;
            FormatterContext _ctx = new FormatterContext(2048);

            Iso8583Message _isoMsg = null;

            string dadosparaenviar = "";

            foreach (string exp in expressions)
            {
                string[] items;
                string[] items1 = null;

                int posfieldcommadelimited = 0;
                int posfieldiso8583 = 0;
                bool isSubField = false;

                try
                {
                    items = exp.Split('=');

                    string posiso8583 = items[0].Remove(0, 1);

                    if (posiso8583[0] == 'i')
                    {
                        _isoMsg = new Iso8583Message(Convert.ToInt32(_fields[Convert.ToInt32(items[1])]));
                        continue;
                    }

                    if (posiso8583[0] == 's')
                        isSubField = true;

                    if (isSubField == false)
                        posfieldcommadelimited = Convert.ToInt32(posiso8583);
                    if (isSubField == false)
                        posfieldiso8583 = Convert.ToInt32(items[1]);

                    if (isSubField == true)
                    {
                        string[] itemssub = items[1].Split(':');
                        items1 = itemssub[1].Split(',');
                        posfieldiso8583 = Convert.ToInt32(itemssub[0]);
                    }

                }
                catch
                {
                    throw new Exception(" Expression em formato incorreto ");
                }

                // For a subfield rule the position stays 0, so the skip test below looks at comma
                // field 0, not at the fields named in the rule.
                string buffercampostr = _fields[posfieldcommadelimited];

                // A value that is exactly two double quotes or a single space counts as empty and
                // leaves the ISO field unset.
                if (buffercampostr != "\"\"" && buffercampostr != " ")
                {

                    // Field 4 loses its decimal point after being padded to two decimals: "12"
                    // gives "1200", and "12.5" gives "1250".
                    if (posfieldiso8583 == 4)
                    {
                        if ((buffercampostr.IndexOf('.')) == -1)
                            buffercampostr = buffercampostr + ".00";
                        buffercampostr = buffercampostr.PadRight(buffercampostr.IndexOf('.') + 3, '0');

                        buffercampostr = buffercampostr.Replace(".","");
                        
                    }

                  
                    if (posfieldiso8583 == 35 || posfieldiso8583 == 2)
                    {
                        // Drops leading non-digit characters, e.g. ";4111=..." becomes "4111=...";
                        // a value with no digit runs out of characters, and Char.IsDigit then
                        // throws.
                        while (!(Char.IsDigit(buffercampostr, 0)))
                        {
                            buffercampostr = buffercampostr.Remove(0, 1);
                        }
                    }


                    if (posfieldiso8583 == 41)
                    {
                        buffercampostr = buffercampostr.PadLeft(8, '0');
                    }

                    if (posfieldiso8583 == 52)
                    {
                        // Replaced by (field 11 as a number + 975468) times this value,
                        // zero-padded to 16 digits, so field 11 must be added by an earlier rule.
                        long valorcampo = (Convert.ToInt64(_isoMsg.Fields[11].ToString()) + 975468) * Convert.ToInt64(buffercampostr);
                        buffercampostr = valorcampo.ToString().PadLeft(16, '0');
                    }

                    try
                    {
                        if (isSubField == false)
                            _isoMsg.Fields.Add(posfieldiso8583, buffercampostr);
                        else
                        {
                            Message _message = new Message();
                            foreach (string temp in items1)
                            {
                                string[] subfield = temp.Split('-');
                                // Each subfield item is "commaIndex-subfieldNumber", and the comma
                                // field is copied as is, without the per-field adjustments above.
                                _message.Fields.Add(Convert.ToInt32(subfield[1]), _fields[Convert.ToInt32(subfield[0])]);
                            }
                            _isoMsg.Fields.Add(posfieldiso8583, _message);

                        }

                    }
                    catch
                    {
                        throw new Exception(" 'Expression subfields' em formato incorreto ");
                    }


                }

            }

            try
            {
                // A MessagingException is rethrown with its inner exception's message appended,
                // when there is one.
                formatter.Format(_isoMsg, ref _ctx);
                dadosparaenviar = _ctx.GetDataAsString();
                
            }
            catch (MessagingException me)
            {
                throw new Exception(me.Message + " " + (me.InnerException != null ? me.InnerException.Message : ""));
            }

            return dadosparaenviar;
        }

        /// <summary>
        /// Treats the expression as a template. Every {n} is replaced by the text of ISO field n,
        /// and every {x=b:c} by subfield c of the nested message in field b. Replace swaps all
        /// occurrences of a placeholder. E.g. "Valor {4}, NSU {11}" with field 4 "1200" and field
        /// 11 "123" gives "Valor 1200, NSU 123".
        /// </summary>
        private string ISO8583toFormattedString(string buffer, string expression, Iso8583MessageFormatter formatter)
        {
            string[] expressions = expression.Split(new char[] { '}' }, StringSplitOptions.RemoveEmptyEntries);

            string[] exp = null;

            string expsemespaco = "";
            
            string dadosparaenviar=expression;

            try
            {
                foreach (string expexp in expressions)
                {
                    string[] itensexp = expexp.Split('{');
                    if (itensexp.Length == 2)
                    {
                        // Rebuilds only the placeholders, comma-separated, so text outside braces
                        // is dropped from this list; a placeholder that itself holds a comma would
                        // be split in two.
                        expsemespaco = expsemespaco + "{" + itensexp[1] + "},";
                    }
                    
                }

                exp = expsemespaco.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            }

            catch
            {
                throw new Exception(" Expression em formato incorreto ");
            }
           
            Message _msg = null;

            ParserContext ctx;

            try
            {
                ctx = new ParserContext(2048);
                ctx.Write(buffer);
                _msg = formatter.Parse(ref ctx);

            }
            catch { throw new Exception(" Erro ao formatar ISO 8583 "); }
                

            if (_msg is Iso8583Message)
            {
                foreach (string expression_nova in exp)
                {
                    try
                    {
                        int position = 0;
                        string parts;
                        string textoretornado="";
                        
                        // The character after '{' decides the form: a digit means a plain field
                        // number, and anything else means a subfield reference.
                        if (Char.IsDigit(expression_nova[1]))
                        {
                            parts = expression_nova.Replace("{", "");
                            parts = parts.Replace("}", "");
                            position = Convert.ToInt32(parts);
                            try
                            {
                                textoretornado = _msg.Fields[position].ToString();
                                dadosparaenviar = dadosparaenviar.Replace(expression_nova, textoretornado);
                            }

                            catch
                            {
                                // A plain field that is missing or unreadable is replaced by a
                                // single space instead of failing.
                                dadosparaenviar = dadosparaenviar.Replace(expression_nova, " ");
                            }

                            continue;
                        }

                        parts = expression_nova.Replace("{", "");
                        parts = parts.Replace("}", "");
                        string[] items = parts.Split('=');
                        
                        string[] items1 = items[1].Split(':');
                        // The named field's Value must be a nested Message; any cast or lookup
                        // failure becomes the exception below.
                        Message obj = (Message)_msg.Fields[Convert.ToInt32(items1[0])].Value;
                        
                        textoretornado = obj.Fields[Convert.ToInt32(items1[1])].ToString();
                        dadosparaenviar = dadosparaenviar.Replace(expression_nova, textoretornado);
                        
                    }
                    catch
                    {
                        throw new Exception(" Erro no formato da expression ou subfields invalidos ");
                    }
                }
                                
            }
            else
                throw new Exception("O formato do buffer nao e ISO 8583 ");

            return dadosparaenviar;
        
        }
    }
}
