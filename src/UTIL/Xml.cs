/*
 * Loads a rule file into an XmlDocument and passes each element matching an XPath to the EVENTO
 * handler, stopping once a handler sets foundRule. A load failure sets statusRetorno to 3 and
 * fileOpened to false, which makes the loop do nothing.
 */
using System;
using System.Xml;
[assembly : log4net.Config.XmlConfigurator(Watch=true)]
[assembly : System.Security.AllowPartiallyTrustedCallers()]

namespace BRIVONOR.UTIL
{
	public abstract class Xml
	{
		protected int statusRetorno=-1;
		//delegate - Evento
		public delegate void EventHandler(XmlElement xe);
		protected bool foundRule;
		
		protected XmlDocument xdoc;
		protected bool fileOpened;
	
		protected void CarregaXMLDocument( string filename )
		{
			xdoc = new XmlDocument();
			xdoc.Load( filename );		
		}
		
		protected string GetValueAttribute(XmlElement xe , string name)
		{
			if(xe.Attributes[name]!=null)
			{
				return xe.Attributes[name].Value;
			}
			else
			{
				return "";
			}
		}
		
		protected void LoopElementsInXPath(string xpath)
		{
			if(fileOpened==true)
			{
				foreach(XmlElement xe in xdoc.DocumentElement.SelectNodes(xpath))
				{
					LoadElement(xe);
					if(foundRule==true)break;
				}
			}
		}
		//Evento Microsoft - Delegate é o retorno
		protected event EventHandler EVENTO;
		
		protected void LoadElement(XmlElement xe)
		{
			// EVENTO is raised without a null check, so a handler must be attached before
			// LoopElementsInXPath runs.
			EVENTO(xe);		
		}
		
		protected void OpenAndLoadRuleFile(string filename)
		{
			try
			{
				CarregaXMLDocument(filename);
				fileOpened=true;
			}catch{statusRetorno=3;fileOpened=false;}
		}
		
	}	
}
