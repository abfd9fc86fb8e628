/*
 * Tells a caller whether a given item is licensed on this machine, using a licence kept encrypted
 * in the "license" configuration section. VerificaLicenca(itemId, ...) calls VerifyDecryptLicense,
 * which derives a key from the first MAC address, checks the stored GUID and last-run date,
 * decrypts the licence data, strips its issue-date marker and rewrites the last-run date.
 * AnalisaItemLicenca then parses the remaining id:date list into a LicenseInterfaceWALK and asks
 * it how many days the item has left. On a first run the section is initialised and the check
 * fails with code 3. Separately, GeraLicenca hashes a holder name plus a given key with MD5, and
 * the two-argument VerificaLicenca recomputes that hash with the first disk's serial in the key's
 * place.
 */
using System;
using System.Collections;
using System.Management;
using BRIVONOR.UTIL;
using BRIVONOR.CONFIG;
using Microsoft.Win32;

namespace BRIVONOR.LICENCA
{
	class LicenseInterfaceWALK
	{
		private class LicenseItem
		{
			private int id=0;
			public int Id
			{
				get{return this.id;}
				set{this.id=value;}
			}
			/// <summary>
			/// Convert.ToDateTime(null) gives DateTime.MinValue, so an item whose date was never
			/// set counts as expired.
			/// </summary>
			private DateTime validade=Convert.ToDateTime(null);

			public DateTime Validade
			{
				get{return this.validade;}
				set{this.validade=value;}
			}
		}

		/// <summary>
		/// Items are kept in insertion order and duplicate ids are allowed; only the first item
		/// with a given id is ever consulted.
		/// </summary>
		private ArrayList LicenseItems = new ArrayList();
		public LicenseInterfaceWALK()
		{
		}

		public void InserirItem(int id, DateTime validade)
		{
			LicenseItem l=new LicenseItem();
			l.Id = id;
			l.Validade = validade;
			this.LicenseItems.Add(l);
		}
		/// <summary>
		/// Uses the first item with a matching id. diasRestantes gets whole days, truncated toward
		/// zero, so 1.9 days left gives 1 and half a day past expiry gives 0. The result is true
		/// only while the expiry is still after now. An unknown id returns false and leaves
		/// diasRestantes unchanged.
		/// </summary>
		public bool VerificaValidadeItem(int id, ref int diasRestantes)
		{
			foreach(LicenseItem l in this.LicenseItems)
				if(l.Id == id)
				{
					TimeSpan restante = l.Validade.Subtract(DateTime.Now);
					diasRestantes = restante.Days;
					return (l.Validade > DateTime.Now);
				}
			return false;
		}
	}

	class HardDrive
	{
		private string model;
		private string type;
		private string serialNo;

		public string Model
		{
			get{return this.model;}
			set{this.model=value;}
		}
		public string Type
		{
			get{return this.type;}
			set{this.type=value;}
		}
		public string SerialNo
		{
			get{return this.serialNo;}
			set{this.serialNo=value;}
		}
	}
	public class LicencaUtils
	{
		/// <summary>
		/// Pairs two WMI queries by position: the i-th Win32_PhysicalMedia serial is written into
		/// the i-th Win32_DiskDrive entry. The two lists must therefore come back in matching
		/// order, and the second must not have more entries than the first. A null serial becomes
		/// "None".
		/// </summary>
		private ArrayList ListaHDs()
		{
			ArrayList hdCollection = new ArrayList();
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");    
			foreach(ManagementObject wmi_HD in searcher.Get())
			{        
				HardDrive hd = new HardDrive();
				hd.Model = wmi_HD["Model"].ToString();
				hd.Type = wmi_HD["InterfaceType"].ToString();
				hdCollection.Add(hd);
	
			}
 
			searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
 
			int i = 0;
			foreach(ManagementObject wmi_HD in searcher.Get())
			{
				// get the hardware serial no.
				HardDrive hd = (HardDrive)hdCollection[i];
 
				if (wmi_HD["SerialNumber"] == null)
					hd.SerialNo = "None";
				else
					hd.SerialNo = wmi_HD["SerialNumber"].ToString();
				i++ ;
			}
			return hdCollection;
		}
 
		public string SerialNumberHD(int index_Hd)
		{
			// Note that in this application I'm only using the first serial no. (first HD)
			HardDrive hd = new HardDrive();
			// The whole disk list is rebuilt on every call, and an index past its end throws
			// ArgumentOutOfRangeException.
			ArrayList hdCol = ListaHDs();
			hd = (HardDrive)hdCol[index_Hd];
			return hd.SerialNo;
		}

		/// <summary>
		/// Recomputes the MD5 of lic_para, the trimmed serial of the first disk and the fixed
		/// string, then compares its Base64 form with key after a decode and re-encode. Invalid
		/// Base64, a WMI failure or any other exception returns false through the catch.
		/// </summary>
		public bool VerificaLicenca(string key, string lic_para)
		{
			try 
			{
				byte[] toDecodeByte = Convert.FromBase64String(key);

				byte[] msgBuffer = System.Text.Encoding.ASCII.GetBytes(lic_para + SerialNumberHD(0).Trim() + "LICENSE_SALT_PLACEHOLDER");
				byte[] serialBuffer;
				System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
				serialBuffer = x.ComputeHash(msgBuffer);
 
				// Confirm that the key and license are the same.

				if(Convert.ToBase64String(serialBuffer) != Convert.ToBase64String(toDecodeByte))
					return false;
				else
					return true;
			} 
			catch {return false;}
		}
		/// <summary>
		/// Produces the key that the two-argument VerificaLicenca accepts when key here is the
		/// first disk's trimmed serial; returns an empty string if hashing throws.
		/// </summary>
		public string  GeraLicenca(string key, string lic_para)
		{
			try 
			{
				byte[] serialBuffer;

				// Combine the license holder, the key and a known string to a message.
				byte[] msgBuffer = System.Text.Encoding.ASCII.GetBytes(lic_para + key + "LICENSE_SALT_PLACEHOLDER");
       
				// Hash the message.
				string h;
				System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
				serialBuffer = x.ComputeHash(msgBuffer);
 
				// Convert to a base64 string that can be displayed.
				h =  Convert.ToBase64String(serialBuffer);

				return h;
			} 
			catch {return "";}
		}

		/// <summary>
		/// Returns a status read by VerificaLicenca(int, ...): 0 valid, 1 GUID mismatch, 2 data
		/// missing or not decryptable, 3 first run, 4 last-run date unreadable or in the future, 5
		/// bad issue date. guid is always set to the MAC-derived key first, and dados is set only
		/// once the data decrypts.
		/// </summary>
		static private int VerifyDecryptLicense(ref string guid,ref string dados)
		{
			// obtém a chave de encriptação
			guid = HashAndConversion.HashBase64(HARDWARE.hardwareSerials.GetFirstMacAddress());

			// Abre as configuracoes
			ConfigWALKCopyrightData conf=new ConfigWALKCopyrightData();
			conf.ReadConfig("license");

			// o limite aqui é que se o disco formatar e a GUID das configuracoes for diferente 
			// a data inicial é reiniciada. Pode-se resolver este problema obtendo-se outro elemento
			// único de Hardware além do MAC address.
			if (conf.DirtyConfig)
			{
				// data da config empresa
				DateTime dtconf = Convert.ToDateTime(null);

				try
				{
					// informação da data
					string dteFromConf = Criptografia.Decrypt(conf.DataUltimaExecucao,guid);
					// The stored date is year, month and day joined by '-' without zero padding,
					// the same format built at the end of both branches below.
					string[] dteSplit = dteFromConf.Split('-');
					dtconf = new DateTime(Convert.ToInt32(dteSplit[0]),
						Convert.ToInt32(dteSplit[1]),
						Convert.ToInt32(dteSplit[2]));
				}
				catch
				{
					return 4; // corrompido, erro na decodificao da data de execucao
				}

				if(conf.Guid!=guid)
					return 1; // SERIAL INCORRETO 

				if(dtconf>DateTime.Now)
					return 4; // Data do sistema alterada

				// A single space is what the first-run branch stores, so it marks a licence not
				// yet entered.
				if(conf.Data==" " || conf.Data=="")
					return 2; // LICENCA NAO INFORMADA

				// obtém os dados e descripta-os
				try
				{
					dados = Criptografia.Decrypt(conf.Data,guid);
				}
				catch
				{
					return 2; // Licença informada em formato incorrecto 
				}

				try
				{
					// testa a validade da data de registro do dado
					int index=dados.IndexOf('L');
					if(index==-1)
						return 5;
					DateTime dtdado=new DateTime(Convert.ToInt32(dados.Substring(index+1,4)),
						Convert.ToInt32(dados.Substring(index+5,2)),
						Convert.ToInt32(dados.Substring(index+7,2)));
					if(dtdado>DateTime.Now)
						return 5;

					// remove do dado a registro de data - que nao interessa + agora
					dados=dados.Remove(index,9);
				}
				catch
				{
					return 5; // erro na validade da licenca
				}

				// atualiza a data da última execução para o dia atual
				string dtAtualString=DateTime.Now.Year.ToString()+"-"+DateTime.Now.Month.ToString()+"-"+DateTime.Now.Day.ToString();
				conf.DataUltimaExecucao = Criptografia.Encrypt(dtAtualString,guid);
				conf.WriteConfig("license");

				return 0;
			}

			// se a config estiver limpa é considerado o momento da instalação 
			// e será iniciada a contagem dos dias
			// guarda no config e avisa o cliente
			string DataInfo2 = DateTime.Now.Year.ToString()+"-"+DateTime.Now.Month.ToString()+"-"+DateTime.Now.Day.ToString();
			conf.Guid = guid;
			// Data is set to a single space, so later runs return 2 until licence data is written
			// into the section.
			conf.Data=" ";
			conf.DataUltimaExecucao = Criptografia.Encrypt(DataInfo2,guid);
			conf.WriteConfig("license");
			return 3; // PRIMEIRA EXECUÇÃO
		}

		/// <summary>
		/// bufferDados must be a comma-separated list of id:year-month-day entries. Any malformed
		/// entry, such as a missing ':', a non-numeric part or an impossible date, makes the result
		/// false even when itemId's own entry is well formed. An empty buffer also fails, because
		/// splitting it gives one empty entry with no index 1.
		/// </summary>
		static private bool AnalisaItemLicenca(int itemId, string bufferDados, ref int diasRestantes)
		{
			LicenseInterfaceWALK dados = new LicenseInterfaceWALK();
			try
			{
				string[] itens = bufferDados.Split(',');
				string[] dadosItem;
				string[] dadosData;
				int id;
				DateTime dtLicenca;

				// cada item i: transações do item id tem validade até a data dtLicenca
				foreach(string i in itens)
				{
					dadosItem = i.Split(':');
					dadosData = dadosItem[1].Split('-');
					id = Convert.ToInt32(dadosItem[0]);
					dtLicenca = new DateTime(Convert.ToInt32(dadosData[0]),Convert.ToInt32(dadosData[1]),Convert.ToInt32(dadosData[2]));
					dados.InserirItem(id,dtLicenca);
				}
			}
			catch
			{
				return false;
			}

			return dados.VerificaValidadeItem(itemId, ref diasRestantes);
		}

		/// <summary>
		/// Puts a Portuguese message in err and returns true only when the licence decoded and
		/// itemId has a future expiry. chave always receives the MAC-derived key. For code 0 the
		/// message reports the days even when the item is expired or absent, in which case the
		/// count is zero or negative.
		/// </summary>
		static public bool VerificaLicenca(int itemId, ref string err, ref string chave)
		{
			int ret;
			string bufferDados="";
			ret = VerifyDecryptLicense(ref chave, ref bufferDados);
			switch(ret)
			{
				case 0:
					int diasRestantes=0;
					bool retorno = AnalisaItemLicenca(itemId, bufferDados, ref diasRestantes);
					err = "Licença valida por " + diasRestantes + " dias";
					return retorno;
				case 1:
					err = "Hardware modificado";
					return false;
				case 2:
					err = "Dados de licença incorretos";
					return false;
				case 3:
					err = "Primeira execução";
					return false;
				case 4:
					err = "Data do sistema modificada";
					return false;
                case 5:
                    err = "Erro na verificacao da data de geracao da Licensa";
                    return false;
			}
			return false;
		}
	}
}
