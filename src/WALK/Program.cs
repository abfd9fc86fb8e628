/*
 * Starts the WALK console host: it makes the program folder the working folder, checks the licence
 * and, only when the check passes, starts every WALKServer and WALKSimulator interface that the
 * config marks for automatic start. It then waits for a line on standard input and stops them.
 * IniciaInterfaces builds the list of name and interface pairs that ParaInterfaces later walks, so
 * both rely on that list holding only these two kinds of interface. The exit code is 1 when the
 * licence check fails and 0 after a normal stop.
 */
using System;
using System.Collections;
using System.IO;
using BRIVONOR.CONFIG;
using BRIVONOR.LICENCA;
using BRIVONOR.TCPIP;

namespace BRIVONOR.WALK
{
    /// <summary>
    /// Início do WALK: verifica a licença e, com ela válida, inicia as interfaces WALKServer e
    /// WALKSimulator do config, mostra os seus eventos e, ao terminar, as suas estatísticas.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Caminhos relativos do config (aplicativos, regras, banco) partem da pasta do programa
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            string err = "";
            string chave = "";
            // err receives the check's message and chave the key to show on failure; both start
            // empty and are filled through ref.
            bool licencaValida = LicencaUtils.VerificaLicenca(1, ref err, ref chave);
            // The message is printed whether or not the licence is valid.
            Console.WriteLine(err);
            if (!licencaValida)
            {
                Console.WriteLine("Chave para obter a licença: " + chave);
                return 1;
            }

            ArrayList interfaces = IniciaInterfaces();
            Console.WriteLine("Interfaces iniciadas: " + interfaces.Count + ". Tecle Enter para parar.");
            // Blocks until a line is read; if standard input is closed, ReadLine returns null at
            // once and the interfaces are stopped straight away.
            Console.In.ReadLine();
            ParaInterfaces(interfaces);
            return 0;
        }

        /// <summary>
        /// Cria e inicia cada interface do config com inicializacaoautomatica.
        /// </summary>
        public static ArrayList IniciaInterfaces()
        {
            // Each entry is a DictionaryEntry of config name and interface object; ParaInterfaces
            // depends on this shape to print the name and pick the stop call.
            ArrayList interfaces = new ArrayList();

            // This config object only lists the interface names, and a null list is treated as
            // having no server interfaces.
            string[] servidores = new ConfigInterfaceWALKServerData().ReadInterfacesInConfig();
            if (servidores != null)
            {
                foreach (string nome in servidores)
                {
                    // A new config object is created for each name, so values read for one
                    // interface are not kept in an object shared with the next.
                    ConfigInterfaceWALKServerData conf = new ConfigInterfaceWALKServerData();
                    conf.ReadConfig(nome);
                    if (!conf.InicializacaoAutomatica)
                        continue;
                    string nomeInterface = nome;
                    WALKServer servidor = new WALKServer(conf.PortaServidor, conf.CaminhoAplicativosPosXML, conf.TamanhoPacotes,
                        conf.IPAutorizador, conf.PortaAutorizador, conf.CriptografiaSSL, conf.NomeCertificadoSSL);
                    // The handler prints the interface name, socket number and event, and ignores
                    // the client argument.
                    servidor.EVENTOGUI += delegate(int socket, WALKServer.EVENTOCLIENTGUI evento, Cliente cliente)
                    {
                        Console.WriteLine("{0}: socket {1} {2}", nomeInterface, socket, evento);
                    };
                    interfaces.Add(new DictionaryEntry(nome, servidor));
                    Console.WriteLine("{0}: WALKServer na porta {1}", nome, conf.PortaServidor);
                }
            }

            string[] simuladores = new ConfigInterfaceWALKSimulatorData().ReadInterfacesInConfig();
            if (simuladores != null)
            {
                foreach (string nome in simuladores)
                {
                    ConfigInterfaceWALKSimulatorData conf = new ConfigInterfaceWALKSimulatorData();
                    conf.ReadConfig(nome);
                    if (!conf.InicializacaoAutomatica)
                        continue;
                    string nomeInterface = nome;
                    WALKSimulator simulador = new WALKSimulator(conf.CaminhoLayoutRegras, conf.PortaServidor, conf.CriptografiaSSL, conf.NomeCertificadoSSL);
                    simulador.EVENTOGUI += delegate(int socket, WALKHost.EVENTOCLIENTGUI evento, ClienteWALKHost cliente)
                    {
                        Console.WriteLine("{0}: socket {1} {2}", nomeInterface, socket, evento);
                    };
                    // Start runs before the entry is added, so an exception here propagates out of
                    // Main and leaves the simulator out of the list.
                    simulador.Start();
                    interfaces.Add(new DictionaryEntry(nome, simulador));
                    Console.WriteLine("{0}: WALKSimulator na porta {1}", nome, conf.PortaServidor);
                }
            }
            return interfaces;
        }

        /// <summary>
        /// Para cada interface e mostra as suas estatísticas.
        /// </summary>
        public static void ParaInterfaces(ArrayList interfaces)
        {
            foreach (DictionaryEntry item in interfaces)
            {
                // The counters are reset for each interface, and Stats fills them through ref
                // after Stop has run.
                int transacoes = 0, ok = 0, erros = 0, sockets = 0, enviados = 0, recebidos = 0;
                // Any entry that is not a WALKServer is cast to WALKHost for both the stop call
                // and the statistics.
                if (item.Value is WALKServer)
                {
                    ((WALKServer)item.Value).Stop();
                    ((WALKServer)item.Value).Stats(ref transacoes, ref ok, ref erros, ref sockets, ref enviados, ref recebidos);
                }
                else
                {
                    ((WALKHost)item.Value).Stop();
                    ((WALKHost)item.Value).Stats(ref transacoes, ref ok, ref erros, ref sockets, ref enviados, ref recebidos);
                }
                Console.WriteLine("{0}: transacoes {1}, OK {2}, ERRO {3}, sockets {4}, bytes enviados {5}, bytes recebidos {6}",
                    item.Key, transacoes, ok, erros, sockets, enviados, recebidos);
            }
        }
    }
}
