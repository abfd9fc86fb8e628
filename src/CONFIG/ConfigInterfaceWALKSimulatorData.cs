/*
 * Holds the settings of one WALK simulator interface as a configuration section, adding only the
 * CaminhoLayoutRegras path to the inherited TCP/IP settings. Sections are listed under the fixed
 * group "interfacesWALKSimulator". ReadConfig copies the named section's inherited and own values
 * into this object and leaves it unchanged when no section of this type is found. The two-argument
 * ReadConfig always throws.
 */
using System;
using System.Configuration;

namespace BRIVONOR.CONFIG
{
	public class ConfigInterfaceWALKSimulatorData: ConfigInterfaceTCPIPData
	{
		[ConfigurationProperty("caminholayoutregras")]
		public string CaminhoLayoutRegras
		{
			get{return (string)this["caminholayoutregras"];}
			set{this["caminholayoutregras"]=value;}
		}

		public string [] ReadInterfacesInConfig()
		{       
			return (ReadInterfacesInConfig("interfacesWALKSimulator"));
		}
		public void WriteConfig(string nomeInterface)
		{
			base.WriteConfig("interfacesWALKSimulator",nomeInterface);
		}

		public override void ReadConfig(string nomeInterface)
		{
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// A missing section or one of another type yields null through the as cast, so no
			// value is copied.
			ConfigInterfaceWALKSimulatorData tcpip = ConfigurationManager.GetSection(nomeInterface) as ConfigInterfaceWALKSimulatorData;
			if (tcpip != null)
			{
				CaminhoLogs=tcpip.CaminhoLogs;
				PortaServidor=tcpip.PortaServidor;
				InicializacaoAutomatica=tcpip.InicializacaoAutomatica;
				CriptografiaSSL=tcpip.CriptografiaSSL;
				NomeCertificadoSSL=tcpip.NomeCertificadoSSL;
				this.DirtyConfig=tcpip.DirtyConfig;
				this.CaminhoLayoutRegras=tcpip.CaminhoLayoutRegras;
			}
		}
		public override void ReadConfig(string nomeInterface, string caminhoExe)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
