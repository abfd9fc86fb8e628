/*
 * Holds the settings of one WALK server interface as a configuration section, adding to the
 * inherited TCP/IP settings the CaminhoAplicativosPosXML path, the IPAutorizador address, the
 * PortaAutorizador port and TamanhoPacotes. ReadInterfacesInConfig and WriteConfig pass the fixed
 * group name "interfacesWALKServer" to the base class, so every section saved here is listed under
 * that group. ReadConfig fills this object from the named section, copying both inherited and own
 * values. When no section of this type exists, the object keeps its current values. The
 * two-argument ReadConfig always throws.
 */
using System;
using System.Configuration;

namespace BRIVONOR.CONFIG
{
	public class ConfigInterfaceWALKServerData: ConfigInterfaceTCPIPData
	{
		public ConfigInterfaceWALKServerData()
		{
		}

		/// <summary>
		/// Each property reads and writes the element's value under its lowercase attribute name,
		/// so the attribute in the config file must match this string exactly.
		/// </summary>
		[ConfigurationProperty("caminhoaplicativosposxml")]
		public string CaminhoAplicativosPosXML
		{
			get{return (string)this["caminhoaplicativosposxml"];}
			set{this["caminhoaplicativosposxml"]=value;}
		}

		[ConfigurationProperty("ipautorizador")]
		public string IPAutorizador
		{
			get{return (string)this["ipautorizador"];}
			set{this["ipautorizador"]=value;}
		}

		[ConfigurationProperty("portaautorizador")]
		public int PortaAutorizador
		{
			get{return (int)this["portaautorizador"];}
			set{this["portaautorizador"]=value;}
		}
		
		[ConfigurationProperty("tamanhopacotes")]
		public int TamanhoPacotes
		{
			get{return (int)this["tamanhopacotes"];}
			set{this["tamanhopacotes"]=value;}
		}

		public string [] ReadInterfacesInConfig()
		{       
			return (ReadInterfacesInConfig("interfacesWALKServer"));
		}
		public void WriteConfig(string nomeInterface)
		{
			base.WriteConfig("interfacesWALKServer",nomeInterface);
		}

		public override void ReadConfig(string nomeInterface)
		{
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// Because of the as cast, tcpip is null both when the section is missing and when it
			// has another type, and in both cases nothing is copied.
			ConfigInterfaceWALKServerData tcpip = ConfigurationManager.GetSection(nomeInterface) as ConfigInterfaceWALKServerData;
			if (tcpip != null)
			{
				CaminhoLogs=tcpip.CaminhoLogs;
				PortaServidor=tcpip.PortaServidor;
				InicializacaoAutomatica=tcpip.InicializacaoAutomatica;
				CriptografiaSSL=tcpip.CriptografiaSSL;
				NomeCertificadoSSL=tcpip.NomeCertificadoSSL;
				// DirtyConfig is copied along with the values, so a caller sees the stored
				// section's flag rather than this object's own.
				this.DirtyConfig=tcpip.DirtyConfig;
				this.CaminhoAplicativosPosXML = tcpip.CaminhoAplicativosPosXML;
				this.IPAutorizador=tcpip.IPAutorizador;
				this.PortaAutorizador=tcpip.PortaAutorizador;
				this.TamanhoPacotes=tcpip.TamanhoPacotes;
			}
		}
		public override void ReadConfig(string nomeInterface, string caminhoExe)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
