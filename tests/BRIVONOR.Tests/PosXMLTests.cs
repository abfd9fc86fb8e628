/*
 * Checks the PosXML compiler end to end. It covers compiling pages to their byte-code text,
 * variable numbering that persists across calls on one instance until cleared, and the line and
 * position reported on errors. It also covers listing and extracting pages from an application
 * file, translating an application to the English schema, and merging a page with an authorizer
 * reply.
 */
using System;
using System.IO;
using System.Xml;
using BRIVONOR.POSXML;
using Xunit;

namespace BRIVONOR.Tests
{
    public class PosXMLTests
    {
        /// <summary>
        /// Shared two-page application: principal declares total and nome and uses them in a
        /// conditional display, while confirma has a [valor] placeholder for merging with an
        /// authorizer reply.
        /// </summary>
        private const string Aplicativo = "<aplicativoposxml xmlns=\"http://tempuri.org/posxml.xsd\">\n" +
            "<pagina nome=\"principal\"><variavelinteira valor=\"0\" variavel=\"total\" /><variavelstring valor=\"A\" variavel=\"nome\" />\n" +
            "<se variavel=\"$(total)\" operador=\"&lt;\" valor=\"5\"><display linha=\"0\" coluna=\"0\" mensagem=\"$(nome)\" /></se>\n" +
            "<funcao nome=\"soma\"><esperatecla /></funcao></pagina>\n" +
            "<pagina nome=\"confirma\"><display linha=\"1\" coluna=\"2\" mensagem=\"[valor]\" /></pagina>\n</aplicativoposxml>";

        private static string Esquema(string nome)
        {
            return Path.Combine(AppContext.BaseDirectory, nome);
        }

        [Fact]
        public void CompilaPaginaNoByteCodeDoEsquema()
        {
            // The C# string passes \x41 through to the compiler, which outputs it as A, so hex
            // escapes in messages are expanded at compile time.
            string bytes = new PosXML().Compile("<pagina nome=\"p\"><display linha=\"0\" coluna=\"1\" mensagem=\"OLA \\x41\" /><esperatecla /></pagina>");
            Assert.Equal("D0\n1\nOLA A\n\rK\r", bytes);
        }

        [Fact]
        public void DeclaracaoEReferenciaCompartilhamONumeroDaVariavel()
        {
            PosXML c = new PosXML();
            // Newlines and the confirma page are removed so only principal compiles. total becomes
            // $(1) and nome $(2), numbered in declaration order across both types, while each
            // type's counter stays at 1.
            Assert.Equal("m0\n1\n\r>A\n2\n\rI$(1)\n<\n5\n\rD0\n0\n$(2)\n\rE\rl1\n\rK\rL\r", c.Compile(Aplicativo.Replace("\n", "").Replace("<pagina nome=\"confirma\"><display linha=\"1\" coluna=\"2\" mensagem=\"[valor]\" /></pagina>", "")));
            Assert.Equal(1, c.GetNumberOfVariablesInteger);
            Assert.Equal(1, c.GetNumberOfVariablesString);
            // The same instance still resolves total as $(1) on a later call. After
            // LimpaMemoriaFuncoesVariaveis, the same page throws because total is no longer
            // declared.
            Assert.Equal("D0\n0\n$(1)\n\r", c.Compile("<pagina nome=\"p\"><display linha=\"0\" coluna=\"0\" mensagem=\"$(total)\" /></pagina>"));
            c.LimpaMemoriaFuncoesVariaveis();
            Assert.Throws<XmlException>(() => c.Compile("<pagina nome=\"p\"><display linha=\"0\" coluna=\"0\" mensagem=\"$(total)\" /></pagina>"));
        }

        [Theory]
        [InlineData("<display linha=\"0\" coluna=\"0\" mensagem=\"$(naodeclarada)\" />", "naodeclarada")]
        [InlineData("<imprime linha=\"0\" />", "imprime")]
        public void ErrosDeCompilacaoTrazemLinhaEPosicao(string instrucao, string nome)
        {
            XmlException e = Assert.Throws<XmlException>(() => new PosXML().Compile("<pagina nome=\"p\">\n<esperatecla />\n  " + instrucao + "</pagina>"));
            Assert.Equal(3, e.LineNumber);
            Assert.Equal(4, e.LinePosition);
            Assert.Contains(nome, e.Message);
        }

        [Fact]
        public void AnalisaTagsEOpenAplicativo()
        {
            string arquivo = Apoio.Arquivo(Aplicativo);
            PosXML c = new PosXML();
            string tags = "";
            // Returns the page count and fills tags with the page names, comma-separated and in
            // file order.
            Assert.Equal(2, c.AnalisaTagsPosXML(arquivo, ref tags));
            Assert.Equal("principal,confirma", tags);
            Assert.Equal("<pagina nome=\"confirma\"><display linha=\"1\" coluna=\"2\" mensagem=\"[valor]\" /></pagina>", c.OpenAplicativo(arquivo, "confirma"));
            // OpenAplicativo returns a page's XML exactly as written, or an empty string when no
            // page has that name.
            Assert.Equal("", c.OpenAplicativo(arquivo, "inexistente"));
        }

        [Fact]
        public void AplicativoTraduzidoParaOInglesCompilaNosMesmosBytes()
        {
            PosXML c = new PosXML();
            // Element and attribute names are mapped from one schema to the other. The English
            // text must compile to the same output as the Portuguese, so translation changes only
            // names.
            string ingles = c.TranslateApplication(Aplicativo, Esquema("posxml.xsd"), Esquema("posxml_en.xsd"));
            Assert.Contains("<page name=\"principal\">", ingles);
            Assert.Contains("<if variable=\"$(total)\" operator=\"&lt;\" value=\"5\" >", ingles);
            string tags = "";
            Assert.Equal(2, new PosXML("en").AnalisaTagsPosXML(Apoio.Arquivo(ingles), ref tags));
            Assert.Equal(new PosXML().Compile(Aplicativo), new PosXML("en").Compile(ingles, Esquema("posxml_en.xsd")));
        }

        [Fact]
        public void JuntaPaginaComORetornoDoAutorizador()
        {
            PosXML c = new PosXML();
            // Each [name] is replaced by the matching name=value field after the reply's leading
            // tag, with XML escaping applied, so <ANA> becomes &lt;ANA&gt;. [data] has no field
            // and is left as written.
            Assert.Equal("<display mensagem=\"10,00 &lt;ANA&gt;\" /><display mensagem=\"[data]\" />",
                c.JuntaPosXmlPrintComComaDelimited("<display mensagem=\"[valor] [nome]\" /><display mensagem=\"[data]\" />", "<confirma> \"valor=10,00\",\"nome=<ANA>\""));
            Assert.Equal("", c.JuntaPosXmlPrintComComaDelimited("", "<confirma> \"valor=1\""));
        }
    }
}
