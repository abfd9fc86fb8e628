/*
 * Turns the five XML entity references back into chars, decoding "&amp;" last so that "&amp;lt;"
 * comes out as the text "&lt;", not "<".
 */
namespace BRIVONOR.UTIL
{
    using log4net;
    using System;
    using System.Xml.Schema;
    using System.Xml.XPath;

    public class XmlUtil
    {
        public static string StrSymbolsToXmlTags(string strFonte)
        {
            strFonte = strFonte.Replace("&lt;", "<");
            strFonte = strFonte.Replace("&gt;", ">");
            strFonte = strFonte.Replace("&apos;", "'");
            strFonte = strFonte.Replace("&quot;", "\"");
            return strFonte.Replace("&amp;", "&");
        }
    }
}
