/*
 * Gives each test a fresh WALKSimulator acting as authorizer and a WALKServer pointed at it, both
 * on free ports and serving a temporary apps folder; Dispose stops both. The test then plays a
 * terminal over TCP. It sends a '>' request carrying the CRC of its body and reads the ']'
 * acknowledgement. It then reads packets headed by '<', length, CRC and sequence number,
 * acknowledging each with '['. The server's GUI event records the final disconnect or error in
 * ultimo and signals fim, so a session checks results only after the server has finished with the
 * terminal.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BRIVONOR.POSXML;
using BRIVONOR.TCPIP;
using BRIVONOR.UTIL;
using Xunit;

namespace BRIVONOR.Tests
{
    /// <summary>
    /// Sessões de terminal com um WALKServer que usa um WALKSimulator como autorizador.
    /// </summary>
    public class WALKServerTests : IDisposable
    {
        /// <summary>
        /// The application signature, and also the base name of the .xml file the server loads for
        /// it.
        /// </summary>
        private const string Assinatura = "APLICTESTE";
        /// <summary>
        /// Reply that rule 1 sends back; its valor and nome fields fill the confirma page.
        /// </summary>
        private const string Resposta = "<confirma> \"valor=10,00\",\"nome=ANA\"";
        private readonly CrcAndConversion crc = new CrcAndConversion();
        private readonly string pasta;
        private readonly WALKSimulator autorizador;
        private readonly WALKServer servidor;
        private readonly int porta;
        private readonly ManualResetEvent fim = new ManualResetEvent(false);
        /// <summary>
        /// Starts as CONECTADO, a value the handler never stores, so a session whose end was never
        /// seen fails the comparison.
        /// </summary>
        private WALKServer.EVENTOCLIENTGUI ultimo = WALKServer.EVENTOCLIENTGUI.CONECTADO;

        public WALKServerTests()
        {
            // The trailing slash is needed because file names are appended to this path directly.
            pasta = Path.Combine(Path.GetTempPath(), "walkapps_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(pasta);
            string paginas = "<pagina nome=\"principal\">";
            // Six display lines make the compiled principal page longer than 128 characters, so
            // with packet size 64 it travels in several packets.
            for (int i = 0; i < 6; i++)
                paginas += "<display linha=\"" + i + "\" coluna=\"0\" mensagem=\"LINHA DO MENU PRINCIPAL\" />";
            File.WriteAllText(pasta + Assinatura + ".xml", "<aplicativoposxml xmlns=\"http://tempuri.org/posxml.xsd\">" + paginas +
                "<esperatecla /></pagina><pagina nome=\"confirma\"><display linha=\"0\" coluna=\"0\" mensagem=\"Valor [valor]\" /><display linha=\"1\" coluna=\"0\" mensagem=\"[nome]\" /></pagina></aplicativoposxml>");
            // This display lacks required attributes, so the application fails to compile and
            // produces the error page.
            File.WriteAllText(pasta + "ERRADO0001.xml", "<aplicativoposxml xmlns=\"http://tempuri.org/posxml.xsd\"><pagina nome=\"principal\"><display linha=\"0\" /></pagina></aplicativoposxml>");

            int portaAutorizador = Apoio.PortaLivre();
            // Both rules compare field 1 of the comma-separated buffer partially against a
            // signature. Rule 1 answers with Resposta inside CDATA so its quotes and bracket
            // survive, and rule 2 answers plain text with no page tag.
            autorizador = new WALKSimulator(Apoio.Regras("<regra id=\"1\" tipo=\"walksimulador\" delimitador=\",\" indexdelimitado=\"1\" comparacaoparcial=\"true\" bufvalue=\"" + Assinatura + "\"><![CDATA[" + Resposta + "]]></regra>" +
                "<regra id=\"2\" tipo=\"walksimulador\" delimitador=\",\" indexdelimitado=\"1\" comparacaoparcial=\"true\" bufvalue=\"SEMPAGINA1\">sem pagina</regra>"),
                portaAutorizador, false, "");
            autorizador.EVENTOGUI += delegate { };
            autorizador.Start();

            porta = Apoio.PortaLivre();
            // Server arguments: listen port, apps folder, packet size 64, authorizer address and
            // port, and no SSL.
            servidor = new WALKServer(porta, pasta, 64, "127.0.0.1", portaAutorizador, false, "");
            servidor.EVENTOGUI += delegate(int s, WALKServer.EVENTOCLIENTGUI e, Cliente c)
            {
                if (e == WALKServer.EVENTOCLIENTGUI.DESCONECTADO || e == WALKServer.EVENTOCLIENTGUI.ERRO)
                {
                    // ultimo is written before Set, so the test thread sees the final event once
                    // WaitOne returns.
                    ultimo = e;
                    fim.Set();
                }
            };
        }

        public void Dispose()
        {
            servidor.Stop();
            autorizador.Stop();
        }

        private string Hex(string s)
        {
            // CRC of a string as four hex characters in the order the protocol writes it.
            return crc.WordToHex((ushort)crc.StringCrc(s, s.Length), true);
        }

        private TcpClient Conecta()
        {
            // Retries up to 50 times, 100 ms apart, while the server starts listening; the next
            // failure is not caught and fails the test.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    TcpClient c = new TcpClient("127.0.0.1", porta);
                    // The receive timeout makes a silent server fail the test instead of hanging
                    // it.
                    c.ReceiveTimeout = 10000;
                    return c;
                }
                catch (SocketException) when (tentativa < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static void Envia(NetworkStream s, string dados)
        {
            // o terminal responde depois do servidor terminar o envio anterior
            Thread.Sleep(20);
            byte[] b = Encoding.ASCII.GetBytes(dados);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Loops over partial reads until exactly n bytes arrive; a zero-byte read means the server
        /// closed the connection and fails the test.
        /// </summary>
        private static string Le(NetworkStream s, int n)
        {
            byte[] b = new byte[n];
            int lidos = 0;
            while (lidos < n)
            {
                int r = s.Read(b, lidos, n - lidos);
                Assert.True(r > 0, "conexao fechada");
                lidos += r;
            }
            return Encoding.ASCII.GetString(b);
        }

        /// <summary>
        /// Envia a requisição '>' e recebe a confirmação e todos os pacotes, confirmando cada um
        /// com '['; devolve os dados dos pacotes juntos.
        /// </summary>
        private string Sessao(string assinatura, string crcAplicativo, bool crcCorreto = true, string erros = "<erro></erro>")
        {
            // Field 1 becomes the signature followed by the application CRC, "0100" and the error
            // section. Rule matching compares field 1 partially, so for example
            // "APLICTESTE0000..." still matches rule 1.
            string buff = "POS00001," + assinatura + crcAplicativo + "0100" + erros + ",VENDA,1000";
            using (TcpClient c = Conecta())
            {
                NetworkStream s = c.GetStream();
                // With crcCorreto false, "0000" goes where the body CRC belongs. The server must
                // end the session with an error and send nothing back.
                Envia(s, ">00" + (crcCorreto ? Hex(buff) : "0000") + "0007" + buff);
                if (!crcCorreto)
                {
                    Assert.True(fim.WaitOne(10000));
                    return null;
                }
                // The server acknowledges with ']' and echoes the same four characters sent after
                // the CRC.
                Assert.Equal("]0007", Le(s, 5));
                StringBuilder dados = new StringBuilder();
                int numero = 1;
                while (true)
                {
                    // The 13-character header holds '<', four hex digits of data length, four of
                    // data CRC and four of sequence number.
                    string cabecalho = Le(s, 13);
                    Assert.Equal('<', cabecalho[0]);
                    string pacote = Le(s, Convert.ToInt32(cabecalho.Substring(1, 4), 16));
                    Assert.Equal(Hex(pacote), cabecalho.Substring(5, 4));
                    // Sequence numbers start at 1 and use WordToHex order, so the first packet
                    // carries "0100".
                    Assert.Equal(crc.WordToHex((ushort)numero, true), cabecalho.Substring(9, 4));
                    dados.Append(pacote);
                    Envia(s, "[" + cabecalho.Substring(9, 4));
                    numero++;
                    // The last packet ends with 0x04, which closes the session loop.
                    if (pacote.EndsWith('\x04'))
                        break;
                }
                Assert.True(fim.WaitOne(10000));
                return dados.ToString();
            }
        }

        /// <summary>
        /// Counts this process's open sockets through /proc/self/fd symlink targets. Entries closed
        /// mid-scan raise IOException and are skipped.
        /// </summary>
        private static int Sockets()
        {
            return Directory.GetFiles("/proc/self/fd").Count(f =>
            {
                try { return new FileInfo(f).LinkTarget?.StartsWith("socket:") == true; } catch (IOException) { return false; }
            });
        }

        /// <summary>
        /// Compiles a page of the test application the same way the expected server output is
        /// built.
        /// </summary>
        private string Compila(string pagina)
        {
            PosXML c = new PosXML();
            return c.Compile(c.OpenAplicativo(pasta + Assinatura + ".xml", pagina));
        }

        [Fact]
        public void CrcDiferenteRecebeOAplicativoEmPacotes()
        {
            int antes = Sockets();
            // "0000" differs from the application's CRC, so the server sends the whole
            // application: 'P', the signature, the compiled principal page and 0x04.
            string app = Sessao(Assinatura, "0000");
            Assert.Equal("P" + Assinatura + Compila("principal") + "\x04", app);
            Assert.True(app.Length > 128);
            Assert.Equal(WALKServer.EVENTOCLIENTGUI.DESCONECTADO, ultimo);
            int transacoes = 0, ok = 0, erros = 0, sockets = 0, enviados = 0, recebidos = 0;
            // Stats fills every counter by reference. enviados must exceed the data length because
            // it also counts the frames around the data.
            servidor.Stats(ref transacoes, ref ok, ref erros, ref sockets, ref enviados, ref recebidos);
            Assert.Equal(1, ok);
            Assert.True(enviados > app.Length);

            // requisição sem a seção de erros do terminal
            fim.Reset();
            Assert.Equal(app, Sessao(Assinatura, "0000", true, ""));

            // o servidor fecha os sockets dos terminais que se desconectaram
            for (int i = 0; i < 100 && Sockets() > antes; i++)
                Thread.Sleep(20);
            Assert.True(Sockets() <= antes);
        }

        [Fact]
        public void CrcIgualVaiAoAutorizadorERecebeAPaginaComOsValores()
        {
            // Sending the CRC of the compiled principal page plus 0x04 marks the terminal's
            // application as current. The server therefore forwards the request to the authorizer
            // and returns 'I' plus the confirma page compiled with the reply's values.
            string pagina = Sessao(Assinatura, Hex(Compila("principal") + "\x04"));
            PosXML c = new PosXML();
            Assert.Equal("I" + c.Compile(c.JuntaPosXmlPrintComComaDelimited(c.OpenAplicativo(pasta + Assinatura + ".xml", "confirma"), Resposta)) + "\x04", pagina);
            Assert.Contains("Valor 10,00", pagina);

            // resposta do autorizador sem tag de página
            File.Copy(pasta + Assinatura + ".xml", pasta + "SEMPAGINA1.xml");
            fim.Reset();
            Assert.Contains("PosXML:PAGE N. FOUND", Sessao("SEMPAGINA1", Hex(Compila("principal") + "\x04")));
        }

        [Fact]
        public void CrcDaRequisicaoErradoTerminaEmErro()
        {
            Sessao(Assinatura, "0000", false);
            Assert.Equal(WALKServer.EVENTOCLIENTGUI.ERRO, ultimo);
        }

        [Fact]
        public void AssinaturaSemArquivoRecebeAPaginaNoFile()
        {
            // No SEMARQUIVO.xml exists in the apps folder, so the server answers with a page
            // carrying this message.
            Assert.Contains("PosXML: NO FILE", Sessao("SEMARQUIVO", "0000"));
        }

        [Fact]
        public void AplicativoComErroDeSintaxeRecebeAPaginaDeErro()
        {
            string pagina = Sessao("ERRADO0001", "0000");
            Assert.StartsWith("ID0\n0\nPosXML: L:1 P:", pagina);
            Assert.Contains("PAGE:principal", pagina);
        }
    }
}
