/*
 * Covers the TCP client's two-byte length framing and its timeout and closed-peer cases, the XML
 * escape round trip, CRC and hex word conversions, and the encryption round trip.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BRIVONOR.POSXML;
using BRIVONOR.TCPIP;
using BRIVONOR.UTIL;
using Xunit;

namespace BRIVONOR.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ClientTCPIPComHeaderDeDoisBytes()
        {
            // Port 0 lets the system choose a free port, which is read back from the listener.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            Task<byte[]> servidor = Task.Run(() =>
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    byte[] buf = new byte[1024];
                    int n = c.GetStream().Read(buf, 0, buf.Length);
                    // The reply is length 3, low byte first, followed by "OK!". The client must
                    // return only the payload, and must have sent its own length 10 in the same
                    // byte order ahead of the ten request bytes.
                    c.GetStream().Write(new byte[] { 3, 0, (byte)'O', (byte)'K', (byte)'!' });
                    return buf[..n];
                }
            });
            try
            {
                // ret starts at 5, so the later check for 0 proves the call wrote it.
                int ret = 5;
                Assert.Equal("OK!", new ClientTCPIP().OpenSocketAndWaitBufferWithHeader("127.0.0.1", porta, "ABCDEFGHIJ", 5000, ref ret));
                Assert.Equal(0, ret);
                Assert.Equal(new byte[] { 10, 0 }, servidor.Result[..2]);
                Assert.Equal("ABCDEFGHIJ", Encoding.ASCII.GetString(servidor.Result, 2, 10));

                // sem resposta até o timeout: vazio e -1; par que fecha sem responder: vazio
                Apoio.Autorizador(l, req => null);
                Assert.Equal("", new ClientTCPIP().OpenSocketAndWaitBufferWithHeader("127.0.0.1", porta, "A", 300, ref ret));
                Assert.Equal(-1, ret);
                Apoio.Autorizador(l, req => "");
                // Runs on a task bounded to five seconds, so a client that never returns fails the
                // test instead of hanging it.
                Task<string> fechado = Task.Run(() => new ClientTCPIP().OpenSocketAndWaitBuffer("127.0.0.1", porta, "A", 0, ref ret));
                Assert.True(fechado.Wait(5000));
                Assert.Equal("", fechado.Result);
            }
            finally
            {
                l.Stop();
            }
        }

        [Fact]
        public void XmlUtilDesfazReplaceReservedXmlCharacters()
        {
            string texto = "<a href='x'>\"1 & 2\"</a>";
            string escapado = new PosXML().ReplaceReservedXmlCharacters(texto);
            // All five reserved characters become named entities, and StrSymbolsToXmlTags must
            // restore the exact original text.
            Assert.Equal("&lt;a href=&apos;x&apos;&gt;&quot;1 &amp; 2&quot;&lt;/a&gt;", escapado);
            Assert.Equal(texto, XmlUtil.StrSymbolsToXmlTags(escapado));
        }

        [Fact]
        public void CrcEConversoes()
        {
            CrcAndConversion c = new CrcAndConversion();
            // CRC-16/XMODEM de "123456789" é 0x31C3: StringCrc troca os bytes e WordToHex invertido
            // desfaz a troca, e o WALK escreve o byte alto primeiro
            Assert.Equal(0xC331u, c.StringCrc("123456789", 9));
            Assert.Equal("31C3", c.WordToHex((ushort)c.StringCrc("123456789", 9), true));
            // HexToWordDef with true reads the reversed order back, making it the inverse of
            // WordToHex: "31C3" gives 0xC331 again.
            Assert.Equal(0xC331, c.HexToWordDef("31C3", true));
            // Encrypting and decrypting with the same 24-character key must return the original
            // text.
            Assert.Equal("abc", Criptografia.Decrypt(Criptografia.Encrypt("abc", "0123456789abcdefghijklmn"), "0123456789abcdefghijklmn"));
        }
    }
}
