/*
 * Maps the caminhologs, portaservidor, inicializacaoautomatica, criptografiassl,
 * nomecertificadossl and DirtyConfig attributes of a configuration section onto typed properties,
 * and lets subclasses save themselves into the executable's config file. An interface name is
 * listed in a comma-separated appSettings value, and the section itself is stored under that same
 * name. ReadInterfacesInConfig and WriteConfig must therefore use the same key. Subclasses supply
 * the reading side through ReadConfig.
 */
using System.Configuration;

namespace BRIVONOR.CONFIG
{
    public abstract class ConfigInterfaceTCPIPData : ConfigurationSection
    {
        [ConfigurationPropertyAttribute("caminhologs")]
        public string CaminhoLogs
        {
            get { return (string)this["caminhologs"]; }
            set { this["caminhologs"] = value; }
        }

        [ConfigurationPropertyAttribute("portaservidor")]
        public int PortaServidor
        {
            get { return (int)this["portaservidor"]; }
            set { this["portaservidor"] = value; }
        }

        [ConfigurationPropertyAttribute("inicializacaoautomatica")]
        public bool InicializacaoAutomatica
        {
            get { return (bool)this["inicializacaoautomatica"]; }
            set { this["inicializacaoautomatica"] = value; }
        }

        [ConfigurationPropertyAttribute("criptografiassl")]
        public bool CriptografiaSSL
        {
            get { return (bool)this["criptografiassl"]; }
            set { this["criptografiassl"] = value; }
        }

        [ConfigurationPropertyAttribute("nomecertificadossl")]
        public string NomeCertificadoSSL
        {
            get { return (string)this["nomecertificadossl"]; }
            set { this["nomecertificadossl"] = value; }
        }

        [ConfigurationPropertyAttribute("DirtyConfig")]
        public bool DirtyConfig
        {
            get { return (bool)this["DirtyConfig"]; }
            set { this["DirtyConfig"] = value; }
        }

        /// Retorna um vertor de strings contendo as interfaces existentes no Config
        /// Retorna null se nao encontar as Setting/Chave no Config
        protected string[] ReadInterfacesInConfig(string key)
        {
            // Stays null when the key is absent: the AppSettings indexer then gives null, Split
            // throws, and the empty catch leaves null to be returned.
            string[] vetInterfaces = null;

            try
            {
                string interfaces = ConfigurationManager.AppSettings[key];
                vetInterfaces = interfaces.Split(',');
            }
            catch
            {
            }

            return vetInterfaces;
        }

        protected void WriteConfig(string key, string nomeInterface)
        {
            Configuration c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            bool interfaceExiste = false;

            // Membership is checked against ConfigurationManager's loaded appSettings, not against
            // c, which is why appSettings is refreshed after saving.
            string[] vetInterf = ReadInterfacesInConfig(key);
            if (vetInterf != null)
            {
                foreach (string inter in vetInterf)
                {
                    if (inter == nomeInterface)
                    {
                        interfaceExiste = true;
                    }
                }
            }

            if (!interfaceExiste)
            {
                // Adding to a key that already exists appends the value after a comma, which is
                // how the list read above grows, e.g. "A" then "B" gives "A,B".
                c.AppSettings.Settings.Add(key, nomeInterface);
            }

            DirtyConfig = true;
            // The old section is removed first so that Add does not fail on a name already
            // present; this instance then becomes the stored section.
            c.Sections.Remove(nomeInterface);
            c.Sections.Add(nomeInterface, this);
            c.Save();
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection(nomeInterface);
        }

        public abstract void ReadConfig(string nomeInterface);
        public abstract void ReadConfig(string nomeInterface, string caminhoExe);
    }
}
