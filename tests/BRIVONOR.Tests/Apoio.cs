using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVONOR.TCPIP;
using Xunit;

// Os testes escrevem no config do processo de testes e usam portas próprias: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVONOR.Tests
{
    static class Apoio
    {
        public static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        public static string Arquivo(string conteudo, string extensao = ".xml")
        {
            string caminho = Path.Combine(Path.GetTempPath(), "walk_" + Guid.NewGuid().ToString("N") + extensao);
            File.WriteAllText(caminho, conteudo);
            return caminho;
        }

        public static string Regras(string regras)
        {
            return Arquivo("<walksimulator><regras>" + regras + "</regras></walksimulator>");
        }

        /// <summary>
        /// Envia o buffer a um WALKSimulator com as regras dadas e devolve a resposta; o último
        /// evento do cliente (DESCONECTADO ou ERRO) e o seu texto de erro saem em evento e erros.
        /// </summary>
        public static string Simula(string regras, string buffer, out WALKHost.EVENTOCLIENTGUI evento, out string erros)
        {
            int porta = PortaLivre();
            WALKSimulator sim = new WALKSimulator(Regras(regras), porta, false, "");
            ManualResetEvent fim = new ManualResetEvent(false);
            WALKHost.EVENTOCLIENTGUI ultimo = WALKHost.EVENTOCLIENTGUI.CONECTADO;
            string textoErro = null;
            sim.EVENTOGUI += delegate(int s, WALKHost.EVENTOCLIENTGUI e, ClienteWALKHost c)
            {
                if (e == WALKHost.EVENTOCLIENTGUI.DESCONECTADO || e == WALKHost.EVENTOCLIENTGUI.ERRO)
                {
                    ultimo = e;
                    textoErro = c._erros;
                    fim.Set();
                }
            };
            sim.Start();
            try
            {
                string resposta = Envia(porta, buffer);
                Assert.True(fim.WaitOne(10000));
                evento = ultimo;
                erros = textoErro;
                return resposta;
            }
            finally
            {
                sim.Stop();
            }
        }

        /// <summary>
        /// Autorizador do teste: lê uma requisição e responde o que responde() der (null: não
        /// responde até o fim do teste); dá a requisição.
        /// </summary>
        public static Task<string> Autorizador(TcpListener l, Func<string, string> responde)
        {
            return Task.Run(() =>
            {
                TcpClient c = l.AcceptTcpClient();
                byte[] buf = new byte[4096];
                int n = c.GetStream().Read(buf, 0, buf.Length);
                string req = Encoding.ASCII.GetString(buf, 0, n);
                string resp = responde(req);
                if (resp != null)
                {
                    c.GetStream().Write(Encoding.ASCII.GetBytes(resp));
                    c.Close();
                }
                return req;
            });
        }

        /// <summary>
        /// Envia pelo ClientTCPIP, tentando de novo enquanto o servidor recém-iniciado não aceita.
        /// </summary>
        public static string Envia(int porta, string buffer)
        {
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    int ret = 0;
                    return new ClientTCPIP().OpenSocketAndWaitBuffer("127.0.0.1", porta, buffer, 10000, ref ret);
                }
                catch (SocketException) when (tentativa < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
