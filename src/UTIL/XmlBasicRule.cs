/*
 * Picks the reply for an incoming buffer from the rule file. Each regra element names a field of
 * the buffer and a value to compare it with, optionally joined to a second field by AND or OR. The
 * first matching element goes to LogicaEspecifica, which puts the reply in _ret. statusRetorno
 * carries the outcome as a code that TraduzCodigoErro turns into text, passing codes it does not
 * know to the subclass.
 */
using System;
using System.Xml;
using log4net;

namespace BRIVONOR.UTIL
{
	public abstract class XmlBasicRule : Xml
	{
		protected ILog logger= LogManager.GetLogger("xmlbasicrule");
		
		protected string _buf="";
		protected string _ret="";
		
		protected abstract void LogicaEspecifica(XmlElement xe);
		protected abstract String TraduzCodigoEspecifico(int coderro);
		
		/// <summary>
		/// Skips matching and applies the given element directly, returning 0 unless
		/// LogicaEspecifica changes the status.
		/// </summary>
		public int GeraRespostaAutorizador(string buf,ref string ret, XmlElement xe)
		{
			statusRetorno=0;
			logger.Info("Enviando regra para interface especifica");
			_ret="";
			_buf=buf;
			LogicaEspecifica(xe);
			ret=_ret;
			return statusRetorno;
		}
		
		public int GeraRespostaAutorizador(string buf,ref string ret)
		{
			try
			{
				_ret = "";
				_buf = buf;
				// The handler is removed before it is added, so it runs once per element however
				// often the same object is called.
				EVENTO -= new EventHandler( XmlWALKSimulator_EVENTO );
				EVENTO += new EventHandler( XmlWALKSimulator_EVENTO );
				// After the loop statusRetorno is the result of the last element examined, e.g. 1
				// when no rule matched and the last one simply failed to compare equal.
				LoopElementsInXPath("regras/regra");
				ret = _ret;
				return statusRetorno;
			}catch{ret = "";return -1;}		
		}

		private void XmlWALKSimulator_EVENTO(XmlElement xe)
		{
			// Once a rule has filled _ret, later elements are skipped.
			if(_ret=="")
			{
				try
				{
					string id = GetValueAttribute(xe , "id");
					string posini = GetValueAttribute(xe , "posini");
					string posfinal = GetValueAttribute(xe , "posfinal");
					string indexdelimitado = GetValueAttribute(xe , "indexdelimitado");
					string delimitador = GetValueAttribute(xe , "delimitador");
					// comparacaoparcial must be "true" or "false" on every rule, since
					// Convert.ToBoolean throws on an empty value and the catch turns that into
					// status 2; the second flag is read only when operador is set.
					bool StrContem = System.Convert.ToBoolean(GetValueAttribute(xe , "comparacaoparcial"));
					string bufvalue = GetValueAttribute(xe , "bufvalue");
				
					string valor_substring = "";
				
					String operador = GetValueAttribute(xe , "operador");
					string posini2 = GetValueAttribute(xe , "posini2");
					string posfinal2 = GetValueAttribute(xe , "posfinal2");
					string indexdelimitado2 = GetValueAttribute(xe , "indexdelimitado2");
					string delimitador2 = GetValueAttribute(xe , "delimitador2");
					bool StrContem2=false;
					if(operador!="")
					{
						StrContem2 = System.Convert.ToBoolean(GetValueAttribute(xe , "comparacaoparcial2"));
					}
					string bufvalue2 = GetValueAttribute(xe , "bufvalue2");
					
					string valor_substring2 = "";
					
					bool interface_true=false;
					bool interface_true2=false;
				
					// Positions are zero-based with posfinal exclusive: posini 2 and posfinal 5 on
					// "0200ABC" give "00A". A range past the end of the buffer throws and yields
					// status 2.
					if (posini != "" && posfinal != "") 
					{
						int vIni =  System.Convert.ToInt32(posini);
						int vFim =  System.Convert.ToInt32(posfinal);
						valor_substring = _buf.Substring(vIni , (vFim - vIni));
					}
					if (posini2 != "" && posfinal2 != "") 
					{
						int vIni2 =  System.Convert.ToInt32(posini2);
						int vFim2 =  System.Convert.ToInt32(posfinal2);
						valor_substring2 = _buf.Substring(vIni2 , (vFim2 - vIni2));
					}
				
					// A delimited field overrides a positional one when both are given;
					// delimitador must be exactly one character, e.g. "|" with indexdelimitado 1
					// on "A|B|C" gives "B".
					if (indexdelimitado != "" && delimitador != "") 
					{
						String[] x = (_buf.Split(System.Convert.ToChar(delimitador)));
						valor_substring = x[System.Convert.ToInt32(indexdelimitado)];
					}
					if (indexdelimitado2 != "" && delimitador2 != "") 
					{
						String[] x = (_buf.Split(System.Convert.ToChar(delimitador2)));
						valor_substring2 = x[System.Convert.ToInt32(indexdelimitado2)];
					}

					if (operador=="") 
					{
						// With comparacaoparcial false the field must equal bufvalue; with true,
						// bufvalue need only occur inside it.
						if (StrContem==false && valor_substring == bufvalue) 
						{
							logger.Warn("Utilizando regra : " + id);
							statusRetorno=0;
							LogicaEspecifica(xe);
							foundRule=true;
						}
						else if(StrContem==true && valor_substring.IndexOf(bufvalue) != -1)
						{
							logger.Warn("Utilizando regra: " + id);		
							statusRetorno=0;
							LogicaEspecifica(xe);
							foundRule=true;
						}
						else 
						{
							statusRetorno=1;
							_ret="";
						}
					}
					else 
					{
						if (StrContem==false && valor_substring == bufvalue) 
						{
							interface_true=true;
						}
						else if(StrContem==true && valor_substring.IndexOf(bufvalue) != -1)	
						{
							interface_true=true;
						}
						else 
						{
							interface_true=false;
						}
					
						if (StrContem2==false && valor_substring2 == bufvalue2) 
						{
							interface_true2=true;
						}
						else if(StrContem2==true && valor_substring2.IndexOf(bufvalue2) != -1)	
						{
							interface_true2=true;
						}
						else 
						{
							interface_true2=false;
						}
						
						// An operador other than AND or OR matches neither branch and leaves
						// statusRetorno and _ret as they were.
						if (operador=="AND" && interface_true && interface_true2) 
						{
							logger.Warn("Utilizando regra: " + id);
							statusRetorno=0;
							LogicaEspecifica(xe);
							foundRule=true;
						}
						else if (operador=="AND") 
						{
							statusRetorno=1;
							_ret="";
						}
	
						if (operador=="OR" && (interface_true || interface_true2)) 
						{
							logger.Warn("Utilizando regra: " + id);
							statusRetorno=0;
							LogicaEspecifica(xe);
							foundRule=true;
						}
						else if (operador=="OR") 
						{
							statusRetorno=1;
							_ret="";
						}
					}
				}catch{statusRetorno=2;_ret="";}
			}
		}//XmlWALKSimulator_EVENTO	

		public string TraduzCodigoErro(int coderro)
		{
			switch (coderro)
			{
				case -1:
					return "Erro na strutura XML";
                
				case 0:
					return "Regra Encontrada";
				
				case 1:
					return "Regra Nao Encontrada";
                
				case 2:
					return "Erro nos parametros. IndexRangeException no buffer de entrada ou parametros inexistentes";
                
                case 3:
					return "Erro na abertura do arquivo .XML";
                
				default:
					return TraduzCodigoEspecifico(coderro);
			}
        }//TraduzCodigoErro	

	}
	
	
	public class XmlWALKSimulator : XmlBasicRule
	{		
		public XmlWALKSimulator(string filename)
		{
			OpenAndLoadRuleFile(filename);					
		}

		protected override void LogicaEspecifica(XmlElement xe)
		{
			try
			{
				// Inner XML is used so CDATA content comes through. For example,
				// "\r\n<![CDATA[\"abc\"]]>" loses its markers and leading line breaks, and
				// anything after the last quote is cut, leaving "\"abc\"". Content made only of
				// line breaks indexes past the end and gives status 10.
				_ret=xe.InnerXml;//Retorna tudo igual inclusive com CDATA
				_ret = _ret.Replace("<![CDATA[", "");
				_ret = _ret.Replace("]]>", "");
				int count=0;
				while(_ret[count]=='\r' || _ret[count]=='\n')
				{
					_ret=_ret.Remove(count,1);
				}
				int pos=_ret.LastIndexOf('"');
				if(pos!=-1)_ret=_ret.Remove(pos+1);
				
				logger.Warn(string.Format("walksimulador recv :{0}",_ret));
			}catch{statusRetorno=10;}
		}	

		 protected override string TraduzCodigoEspecifico(int coderro)
		 {
			switch (coderro)
			{
				case 10:
					return "Erro no retorno do WALKSimulador";				
				default:
					return "";
			}
        }//TraduzCodigoErro		
	}
}
