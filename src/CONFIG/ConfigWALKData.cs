/*
 * Stores named sections of the executable's own .config file through System.Configuration. The
 * abstract base adds a DirtyConfig flag and a WriteConfig that saves the instance under a given
 * section name. Subclasses supply ReadConfig, which copies an existing section back into the
 * instance. A caller typically calls ReadConfig, edits properties, then calls WriteConfig with the
 * same name.
 */
using System;
using System.Configuration;

namespace BRIVONOR.CONFIG
{
    public abstract class ConfigWALKData : ConfigurationSection
    {
        public abstract void ReadConfig(string nomeConfiguracao);

        public abstract void ReadConfig(string nomeInterface, string caminhoExe);



        /// <summary>
        /// Saved as an attribute of the section; WriteConfig sets it to true before every save.
        /// </summary>
        [ConfigurationProperty("DirtyConfig")]
        public Boolean DirtyConfig
        {
            get
            {
                return (Boolean)this["DirtyConfig"];
            }
            set
            {
                this["DirtyConfig"] = value;
            }
        }


        /// <summary>
        /// Marks the instance dirty, then drops any section already registered under this name so
        /// the following Add does not collide with it, and saves. The refreshes make later
        /// GetSection calls reload from the file instead of returning the cached section.
        /// </summary>
        public void WriteConfig(string nomeConfiguracao)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            this.DirtyConfig = true;
            config.Sections.Remove(nomeConfiguracao);
            config.Sections.Add(nomeConfiguracao, this);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection(nomeConfiguracao);
        }


    }


    public class ConfigWALKCopyrightData : ConfigWALKData
    {
        [ConfigurationProperty("guid")]
        public string Guid
        {
            get
            {
                return (string)this["guid"];
            }
            set
            {
                this["guid"] = value;
            }
        }

        [ConfigurationProperty("data")]
        public string Data
        {
            get
            {
                return (string)this["data"];
            }
            set
            {
                this["data"] = value;
            }
        }

        [ConfigurationProperty("dataultimaexecucao")]
        public string DataUltimaExecucao
        {
            get
            {
                return (string)this["dataultimaexecucao"];
            }
            set
            {
                this["dataultimaexecucao"] = value;
            }
        }


        /// <summary>
        /// Copies the four values from the section currently loaded under the given name. If no
        /// such section exists, or it is of another type, the as-cast yields null and this instance
        /// keeps its values.
        /// </summary>
        public override void ReadConfig(string nomeConfiguracao)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            ConfigWALKCopyrightData cc = ConfigurationManager.GetSection(nomeConfiguracao) as ConfigWALKCopyrightData;

            if (cc != null)
            {
                this.DirtyConfig = cc.DirtyConfig;
                this.Guid = cc.Guid;
                this.Data = cc.Data;
                this.DataUltimaExecucao = cc.DataUltimaExecucao;
            }
        }

        public override void ReadConfig(string nomeInterface, string caminhoExe)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
