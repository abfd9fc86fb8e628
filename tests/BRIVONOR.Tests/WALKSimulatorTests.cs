/*
 * Drives the simulator's rule types through Apoio.Simula and XmlWALKAllInterfaces. A walksimulador
 * rule answers its body, and a buffer no rule matches gets a single space and ends in error. A
 * walkwebclient rule posts selected fields over HTTP and cuts the reply between delimiters, while
 * walkrouter forwards over TCP with send and receive headers. A theory traces rule selection by
 * position, delimiter and AND/OR operator to the numeric code returned.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BRIVONOR.TCPIP;
using BRIVONOR.UTIL;
using Xunit;

namespace BRIVONOR.Tests
{
    public class WALKSimulatorTests
    {
        [Fact]
        public void RegraWalksimuladorRespondeOCorpo()
        {
            WALKHost.EVENTOCLIENTGUI evento;
            string erros;
            // Positions 0 to 4 select "VEND" from "VENDA,10" for an exact compare. The answer is
            // only the CDATA content, without the line break before it or the text after it.
            string resp = Apoio.Simula("<regra id=\"1\" tipo=\"walksimulador\" posini=\"0\" posfinal=\"4\" comparacaoparcial=\"false\" bufvalue=\"VEND\">\r\n<![CDATA[<confirma> \"valor=10,00\"]]> fim</regra>",
                "VENDA,10", out evento, out erros);
            Assert.Equal("<confirma> \"valor=10,00\"", resp);
            Assert.Equal(WALKHost.EVENTOCLIENTGUI.DESCONECTADO, evento);
            Assert.Equal("Regra Encontrada", erros);
        }

        [Fact]
        public void BufferSemRegraRecebeEspacoETerminaEmErro()
        {
            WALKHost.EVENTOCLIENTGUI evento;
            string erros;
            string resp = Apoio.Simula("<regra id=\"1\" tipo=\"walksimulador\" posini=\"0\" posfinal=\"4\" comparacaoparcial=\"false\" bufvalue=\"VEND\">\"x\"</regra>",
                "SALDO", out evento, out erros);
            // The single-space reply is what a terminal gets when no rule matches.
            Assert.Equal(" ", resp);
            Assert.Equal(WALKHost.EVENTOCLIENTGUI.ERRO, evento);
            Assert.Equal("Regra Nao Encontrada", erros);
        }

        [Fact]
        public void RegraWalkwebclientPostaOsCamposEDevolveOTrechoEntreDelimitadores()
        {
            int porta = Apoio.PortaLivre();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            http.Start();
            // Captures the posted body and replies with HTML in which the wanted answer sits among
            // other text.
            Task<string> servidor = Task.Run(() =>
            {
                HttpListenerContext ctx = http.GetContext();
                string corpo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] resposta = Encoding.ASCII.GetBytes("<html>lixo<confirma> \"nome=ANA\"</html>");
                ctx.Response.OutputStream.Write(resposta, 0, resposta.Length);
                ctx.Response.Close();
                return corpo;
            });
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                // Field 0 must equal "WEB", and parameters cartao and valor take fields 2 and 1.
                // The reply keeps the start delimiter and ends with the quote just before the '<'
                // of "</html>".
                string resp = Apoio.Simula("<regra id=\"1\" tipo=\"walkwebclient\" delimitador=\",\" indexdelimitado=\"0\" comparacaoparcial=\"false\" bufvalue=\"WEB\" url=\"http://127.0.0.1:" + porta +
                    "/autoriza\" parametros=\"cartao,valor\" posicaoparametros=\"2,1\" delimitadorinicialretorno=\"&lt;confirma\" delimitadorfinalretorno=\"&quot;&lt;\" />",
                    "WEB,1000,5555", out evento, out erros);
                Assert.Equal("cartao=5555&valor=1000", servidor.Result);
                Assert.Equal("<confirma> \"nome=ANA\"", resp);
                Assert.Equal(WALKHost.EVENTOCLIENTGUI.DESCONECTADO, evento);
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void RegraWalkrouterEncaminhaEDevolveARespostaComHeaderrecv()
        {
            TcpListener autorizador = new TcpListener(IPAddress.Loopback, 0);
            autorizador.Start();
            int porta = ((IPEndPoint)autorizador.LocalEndpoint).Port;
            // The helper authorizer answers every request with "APROVADO" and hands back what it
            // received.
            Task<string> servidor = Apoio.Autorizador(autorizador, req => "APROVADO");
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                // The first four characters must contain "ROTA". With stripbufvalue, the forwarded
                // request is "H1" followed by the rest, ",123", and the reply comes back prefixed
                // with headerrecv.
                string resp = Apoio.Simula("<regra id=\"1\" tipo=\"walkrouter\" posini=\"0\" posfinal=\"4\" comparacaoparcial=\"true\" bufvalue=\"ROTA\" ip=\"127.0.0.1\" porta=\"" + porta +
                    "\" timeout=\"5000\" headersend=\"H1\" headerrecv=\"&lt;retorno&gt; \" stripbufvalue=\"true\" />", "ROTA,123", out evento, out erros);
                Assert.Equal("H1,123", servidor.Result);
                Assert.Equal("<retorno> APROVADO", resp);
                Assert.Equal(WALKHost.EVENTOCLIENTGUI.DESCONECTADO, evento);
            }
            finally
            {
                autorizador.Stop();
            }
        }

        [Fact]
        public void RegraWalkrouterSemRespostaTerminaComCodigo52()
        {
            TcpListener autorizador = new TcpListener(IPAddress.Loopback, 0);
            autorizador.Start();
            int porta = ((IPEndPoint)autorizador.LocalEndpoint).Port;
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                // Nothing ever replies on this listener, so after the 300 ms timeout the rule ends
                // with code 52. The error text must equal TraduzCodigoErro(52).
                string resp = Apoio.Simula("<regra id=\"1\" tipo=\"walkrouter\" posini=\"0\" posfinal=\"4\" comparacaoparcial=\"false\" bufvalue=\"ROTA\" ip=\"127.0.0.1\" porta=\"" + porta +
                    "\" timeout=\"300\" headersend=\"\" headerrecv=\"\" stripbufvalue=\"false\" />", "ROTA,123", out evento, out erros);
                Assert.Equal(" ", resp);
                Assert.Equal(WALKHost.EVENTOCLIENTGUI.ERRO, evento);
                Assert.Equal(new XmlWALKRouter("").TraduzCodigoErro(52), erros);
            }
            finally
            {
                autorizador.Stop();
            }
        }

        /// <summary>
        /// Row 1 selects "123" from "AB123C". In row 2, field 1 "123" contains "2". Row 3 asks for
        /// field 5 of three and gives 2. Row 4's AND fails on field 2 "C", giving 1. Row 5's OR
        /// passes on field 2 although "B" fails. Row 6's unknown tipo gives 30.
        /// </summary>
        [Theory]
        [InlineData("posini=\"2\" posfinal=\"5\" comparacaoparcial=\"false\" bufvalue=\"123\"", "AB123C", 0)]
        [InlineData("delimitador=\"|\" indexdelimitado=\"1\" comparacaoparcial=\"true\" bufvalue=\"2\"", "A|123|C", 0)]
        [InlineData("delimitador=\"|\" indexdelimitado=\"5\" comparacaoparcial=\"false\" bufvalue=\"2\"", "A|123|C", 2)]
        [InlineData("posini=\"0\" posfinal=\"1\" comparacaoparcial=\"false\" bufvalue=\"A\" operador=\"AND\" delimitador2=\"|\" indexdelimitado2=\"2\" comparacaoparcial2=\"false\" bufvalue2=\"X\"", "A|123|C", 1)]
        [InlineData("posini=\"0\" posfinal=\"1\" comparacaoparcial=\"false\" bufvalue=\"B\" operador=\"OR\" delimitador2=\"|\" indexdelimitado2=\"2\" comparacaoparcial2=\"false\" bufvalue2=\"C\"", "A|123|C", 0)]
        [InlineData("posini=\"0\" posfinal=\"1\" comparacaoparcial=\"false\" bufvalue=\"A\" tipo=\"outro\"", "A", 30)]
        public void RegrasSeleccionamPorPosicaoDelimitadorEOperador(string atributos, string buffer, int codigo)
        {
            // The default tipo is added only when the row does not set one, so row 6 keeps
            // "outro".
            string regras = Apoio.Regras("<regra id=\"1\" " + (atributos.Contains("tipo=") ? "" : "tipo=\"walksimulador\" ") + atributos + ">\"ok\"</regra>");
            string ret = "";
            Assert.Equal(codigo, new XmlWALKAllInterfaces(regras).GeraRespostaAutorizador(buffer, ref ret));
            // The rule body is copied to ret only on a match; otherwise ret stays empty.
            Assert.Equal(codigo == 0 ? "\"ok\"" : "", ret);
        }
    }
}
