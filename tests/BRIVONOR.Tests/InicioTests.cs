/*
 * Checks program start-up and interface configuration. One test runs a copy of the built WALK.dll
 * as a child process against edited copies of its config, covering each way the licence check
 * refuses to start. Another checks that the licence serials come from the machine's network and
 * disk hardware. The last two write server and simulator interfaces to the config, read them back,
 * and start them through Program. The process test works only on its own temporary copy, while the
 * other tests share the test host's config.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BRIVONOR.CONFIG;
using BRIVONOR.HARDWARE;
using BRIVONOR.LICENCA;
using BRIVONOR.UTIL;
using BRIVONOR.WALK;
using Xunit;

namespace BRIVONOR.Tests
{
    /// <summary>
    /// O início do programa (licença e interfaces do config) e a configuração das interfaces.
    /// </summary>
    public class InicioTests
    {
        /// <summary>
        /// Runs WALK.dll with dotnet in the given folder and returns everything it printed, along
        /// with its exit code. Standard input is redirected and closed at once, so a console read
        /// in the program sees end of input instead of blocking the test.
        /// </summary>
        private static string Executa(string pasta, out int codigo)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "WALK.dll");
            psi.WorkingDirectory = pasta;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot keep the child
                // from exiting; the child then gets 30 seconds to exit before the assertion fails.
                string saida = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                codigo = p.ExitCode;
                return saida;
            }
        }

        /// <summary>
        /// Makes four runs in sequence on the same copy: a first run, a rerun, a foreign machine
        /// identity, and a last-run date in the future. Each run must exit non-zero and print its
        /// own message.
        /// </summary>
        [Fact]
        public void InicioRecusaSemLicencaEGravaAInstalacao()
        {
            // uma cópia do programa com o seu App.config original
            string pasta = Path.Combine(Path.GetTempPath(), "walkinicio_" + Guid.NewGuid().ToString("N"));
            // Copies every DLL plus the WALK.* files, which include the program's config, so the
            // child starts from the config shipped with the build.
            Directory.CreateDirectory(pasta);
            foreach (string arquivo in Directory.GetFiles(AppContext.BaseDirectory).Where(a => a.EndsWith(".dll") || Path.GetFileName(a).StartsWith("WALK.")))
                File.Copy(arquivo, Path.Combine(pasta, Path.GetFileName(arquivo)));
            // sem a licença que uma execução anterior do programa tenha gravado no config
            Configuration config = ConfigDaCopia(pasta);
            // Removing the section and saving puts the copy in the first-run state. The second run
            // then reports wrong licence data, which shows the first run left behind state that
            // the second one reads.
            config.Sections.Remove("license");
            config.Save();
            int codigo;
            string saida = Executa(pasta, out codigo);
            Assert.StartsWith("Primeira execução", saida);
            Assert.Contains(HashAndConversionDoMac(), saida);
            Assert.NotEqual(0, codigo);
            saida = Executa(pasta, out codigo);
            Assert.StartsWith("Dados de licença incorretos", saida);
            Assert.NotEqual(0, codigo);

            // outra máquina, ou a data do sistema voltada para antes da última execução
            string guid = HashAndConversionDoMac();
            // With Guid "outra" and a date encrypted under the real machine hash, the program
            // reports modified hardware. With the real hash and a last-run date far in the future,
            // it reports a changed system date.
            Assert.StartsWith("Hardware modificado", ExecutaComLicenca(pasta, "outra", Criptografia.Encrypt("2020-1-1", guid), out codigo));
            Assert.NotEqual(0, codigo);
            Assert.StartsWith("Data do sistema modificada", ExecutaComLicenca(pasta, guid, Criptografia.Encrypt("2999-1-1", guid), out codigo));
            Assert.NotEqual(0, codigo);
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Opens the copy's WALK.dll.config through a file map, so edits go to the copy and never
        /// to the test host's own configuration.
        /// </summary>
        private static Configuration ConfigDaCopia(string pasta)
        {
            ExeConfigurationFileMap mapa = new ExeConfigurationFileMap();
            mapa.ExeConfigFilename = Path.Combine(pasta, "WALK.dll.config");
            return ConfigurationManager.OpenMappedExeConfiguration(mapa, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Casts the section without a null check, so it must run only after the program has
        /// written the license section back into the copy. It overwrites the two fields, saves,
        /// then runs the program once.
        /// </summary>
        private static string ExecutaComLicenca(string pasta, string guid, string dataUltimaExecucao, out int codigo)
        {
            Configuration config = ConfigDaCopia(pasta);
            ConfigWALKCopyrightData licenca = (ConfigWALKCopyrightData)config.GetSection("license");
            licenca.Guid = guid;
            licenca.DataUltimaExecucao = dataUltimaExecucao;
            config.Save();
            return Executa(pasta, out codigo);
        }

        /// <summary>
        /// Base64 hash of the first MAC address: the value the first run prints, and the key the
        /// test uses to encrypt dates.
        /// </summary>
        private static string HashAndConversionDoMac()
        {
            return HashAndConversion.HashBase64(hardwareSerials.GetFirstMacAddress());
        }

        [Fact]
        public void SerialDaLicencaVemDoHardwareDaMaquina()
        {
            string mac = hardwareSerials.GetFirstMacAddress();
            // Six upper-case hex pairs joined by colons, which must also equal the upper-cased
            // address file of some entry in /sys/class/net, so this test needs Linux.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mac);
            Assert.Contains(Directory.GetDirectories("/sys/class/net"), d => File.ReadAllText(d + "/address").Trim().ToUpperInvariant() == mac);

            LicencaUtils l = new LicencaUtils();
            string serial = l.SerialNumberHD(0);
            // The serial of disk 0 is either the literal "None" or the trimmed serial file of one
            // of the block devices.
            Assert.True(serial == "None" || Directory.GetDirectories("/sys/block").Any(d => File.Exists(d + "/serial") && File.ReadAllText(d + "/serial").Trim() == serial));
            Assert.False(l.VerificaLicenca(Convert.ToBase64String(new byte[16]), "CLIENTE"));
            // A string that is not base64 must give false rather than an exception.
            Assert.False(l.VerificaLicenca("nao e base64", "CLIENTE"));
        }

        [Fact]
        public void WriteConfigReadInterfacesInConfigEReadConfig()
        {
            for (int i = 1; i <= 2; i++)
            {
                ConfigInterfaceWALKServerData s = new ConfigInterfaceWALKServerData();
                s.CaminhoLogs = "logs" + i; s.PortaServidor = 7100 + i; s.InicializacaoAutomatica = false; s.CriptografiaSSL = i == 2;
                s.NomeCertificadoSSL = "cert" + i; s.CaminhoAplicativosPosXML = "apps" + i + "/"; s.IPAutorizador = "127.0.0." + i;
                s.PortaAutorizador = 7200 + i; s.TamanhoPacotes = 100 + i;
                s.WriteConfig("cfgservidor" + i);
                ConfigInterfaceWALKSimulatorData m = new ConfigInterfaceWALKSimulatorData();
                m.CaminhoLogs = "logs" + i; m.PortaServidor = 7300 + i; m.InicializacaoAutomatica = false; m.CriptografiaSSL = false;
                m.NomeCertificadoSSL = ""; m.CaminhoLayoutRegras = "regras" + i + ".xml";
                m.WriteConfig("cfgsimulador" + i);
            }
            // gravar de novo uma interface existente substitui os seus valores
            ConfigInterfaceWALKServerData novo = new ConfigInterfaceWALKServerData();
            // Reading, changing one field and writing under the same name must replace the entry;
            // the Assert.Single calls below confirm this by finding each server name exactly once.
            novo.ReadConfig("cfgservidor2");
            novo.TamanhoPacotes = 512;
            novo.WriteConfig("cfgservidor2");

            string[] servidores = new ConfigInterfaceWALKServerData().ReadInterfacesInConfig();
            // Assert.Single counts only entries equal to the given name, so interfaces written by
            // other tests into the same config do not affect it.
            Assert.Single(servidores, "cfgservidor1");
            Assert.Single(servidores, "cfgservidor2");
            string[] simuladores = new ConfigInterfaceWALKSimulatorData().ReadInterfacesInConfig();
            Assert.Contains("cfgsimulador1", simuladores);
            Assert.Contains("cfgsimulador2", simuladores);

            ConfigInterfaceWALKServerData lido = new ConfigInterfaceWALKServerData();
            lido.ReadConfig("cfgservidor2");
            // Packet size is 512 from the rewrite, not the 102 first written, and DirtyConfig is
            // expected true on an object filled by ReadConfig.
            Assert.Equal(new object[] { "logs2", 7102, false, true, "cert2", "apps2/", "127.0.0.2", 7202, 512, true },
                new object[] { lido.CaminhoLogs, lido.PortaServidor, lido.InicializacaoAutomatica, lido.CriptografiaSSL, lido.NomeCertificadoSSL,
                    lido.CaminhoAplicativosPosXML, lido.IPAutorizador, lido.PortaAutorizador, lido.TamanhoPacotes, lido.DirtyConfig });
            ConfigInterfaceWALKSimulatorData sim = new ConfigInterfaceWALKSimulatorData();
            sim.ReadConfig("cfgsimulador1");
            Assert.Equal(new object[] { "logs1", 7301, false, "regras1.xml" },
                new object[] { sim.CaminhoLogs, sim.PortaServidor, sim.InicializacaoAutomatica, sim.CaminhoLayoutRegras });
        }

        [Fact]
        public void InterfacesDoConfigSaoIniciadasEAtendem()
        {
            // The simulator's free port is also used as the server's authorizer port, so a started
            // server would forward to this simulator.
            int portaSimulador = Apoio.PortaLivre();
            ConfigInterfaceWALKSimulatorData m = new ConfigInterfaceWALKSimulatorData();
            m.CaminhoLogs = ""; m.PortaServidor = portaSimulador; m.InicializacaoAutomatica = true; m.CriptografiaSSL = false; m.NomeCertificadoSSL = "";
            // A single rule answers the exact two-character buffer "OI" with "ola" in quotes.
            m.CaminhoLayoutRegras = Apoio.Regras("<regra id=\"1\" tipo=\"walksimulador\" posini=\"0\" posfinal=\"2\" comparacaoparcial=\"false\" bufvalue=\"OI\">\"ola\"</regra>");
            m.WriteConfig("iniciosimulador");
            ConfigInterfaceWALKServerData s = new ConfigInterfaceWALKServerData();
            s.CaminhoLogs = ""; s.PortaServidor = Apoio.PortaLivre(); s.InicializacaoAutomatica = true; s.CriptografiaSSL = false; s.NomeCertificadoSSL = "";
            s.CaminhoAplicativosPosXML = Path.GetTempPath(); s.IPAutorizador = "127.0.0.1"; s.PortaAutorizador = portaSimulador; s.TamanhoPacotes = 256;
            s.WriteConfig("inicioservidor");

            // Interfaces come back as DictionaryEntry items keyed by interface name. The finally
            // block stops them even when an assertion fails, so their ports are released for later
            // tests.
            ArrayList interfaces = Program.IniciaInterfaces();
            try
            {
                Assert.Contains(interfaces.Cast<DictionaryEntry>(), e => (string)e.Key == "iniciosimulador");
                Assert.Contains(interfaces.Cast<DictionaryEntry>(), e => (string)e.Key == "inicioservidor");
                Assert.Equal("\"ola\"", Apoio.Envia(portaSimulador, "OI"));
            }
            finally
            {
                Program.ParaInterfaces(interfaces);
            }
        }
    }
}
