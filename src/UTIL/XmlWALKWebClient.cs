/*
 * Posts fields from the comma-separated buffer _buf to a URL set by an XML rule element, then cuts
 * the reply down to the span between configured delimiters. The constructor loads the rule file
 * through the base class, and the overridden LogicaEspecifica reads the URL, field names,
 * positions and delimiters from the element. It builds the query string, passes it to Web.GetPage
 * and keeps the reply in _ret. Failures set statusRetorno to a code from 20 to 23, which
 * TraduzCodigoEspecifico turns into a message.
 */
namespace BRIVONOR.UTIL
{
	using System;
	using System.Xml;

	public class XmlWALKWebClient : BRIVONOR.UTIL.XmlBasicRule
    {
        public  XmlWALKWebClient(String filename)
        {
            OpenAndLoadRuleFile(filename);
        }

        protected override void LogicaEspecifica(XmlElement xe)
        {
            Web w = new Web();
            // Splits the buffer into fields; each entry of posicaoparametros is an index into this
            // array.
            String[] parmArray = _buf.Split(',');
            String url = "", parametros = ""; String[] posicaoparametros = null;
                String[] posicaoparametrosreordenados = null;
            String postResult = "", delimitadorinicialretorno = "", delimitadorfinalretorno = "";
            Boolean todosparametros = false;

            try
            {
                url = GetValueAttribute(xe, "url");
                parametros = GetValueAttribute(xe, "parametros");
                posicaoparametros = GetValueAttribute(xe, "posicaoparametros").Split(',');
                delimitadorinicialretorno = GetValueAttribute(xe, "delimitadorinicialretorno");
                delimitadorfinalretorno = GetValueAttribute(xe, "delimitadorfinalretorno");

                try 
                {
                    // A value that Convert.ToBoolean rejects gives false, so field-by-field
                    // mapping is the default.
                    todosparametros = Convert.ToBoolean(GetValueAttribute(xe, "todosparametros"));
                } catch  
                {
                    todosparametros = false;
                }

                posicaoparametrosreordenados = new String[posicaoparametros.Length];
                if (!todosparametros)
                {
                    int pos = 0;foreach (String s in posicaoparametros)
                    {
                        // Takes the field at each listed position, in the listed order, and
                        // escapes it for a URL query; for example, _buf "x,y,z" with positions
                        // "2,0" gives ["z","x"].
                        posicaoparametrosreordenados[pos] = Uri.EscapeDataString(parmArray[Convert.ToInt32(s)]);
                        pos++;
                    }

                    int i = 0, j = 0;
                    // Puts "={j}" before each comma of the field-name list, so "p,q" becomes
                    // "p={0},q"; the index then moves past the marker and the comma.
                    while((i = parametros.IndexOf(',', i)) != -1)
                    {
                        String marcador = "={" + j + "}";
                        parametros = parametros.Insert(i, marcador);
                        j++;
                        i += marcador.Length + 1;
                    }
                    // Adds the marker for the last name, giving "p={0},q={1}".
                    parametros = parametros.Insert(parametros.Length, "={" + j + "}");

                    // Fills the markers and turns commas into ampersands, giving "p=z&q=x"; more
                    // names than positions, or a position outside the buffer, throws and sets
                    // status 20.
                    postResult = string.Format(parametros, posicaoparametrosreordenados).Replace(',', '&');
                }
                else
                {
                    // The whole buffer goes, encoded, as one field, and the positions are not used.
                    postResult = "buffer=" + Uri.EscapeDataString(_buf);
                }
            }
            catch 
            {
                statusRetorno = 20;
                return;
            }

            logger.Warn(string.Format("walkwebclient post send: {0}?{1}", url, postResult));
            _ret = w.GetPage(url, postResult);
            logger.Warn(string.Format("walkwebclient post response: {0}", _ret));

                        try
                        {
                            if (_ret != "")
                            {
                                if (delimitadorinicialretorno != "" && delimitadorfinalretorno != "")
                                    {
                                        int iinicial = _ret.IndexOf(delimitadorinicialretorno),
                                            ifinal = _ret.LastIndexOf(delimitadorfinalretorno);

                                        // Keeps the text from the first start delimiter through
                                        // the first character of the last end delimiter; a missing
                                        // start delimiter makes Substring throw and sets status
                                        // 22.
                                        _ret = _ret.Substring(iinicial, ifinal - iinicial + 1);
                                    }
                                else
                                    statusRetorno = 23;
                            }
                            else
                                statusRetorno = 21;
                        }
                        catch
                        {
                            statusRetorno = 22;
                        }
        }

        /// <summary>
        /// Gives the message for each code that LogicaEspecifica sets; any other code gives an
        /// empty string.
        /// </summary>
        protected override String TraduzCodigoEspecifico(int coderro)
        {
            switch (coderro)
            {
                case 20:
                    return "Erro nos parametros do WALKWebClient";
                case 21:
                    return "Erro no post, ou nada foi retornado pelo WALKWebClient";
                case 22:
                    return "Erro no formato do retorno ou indexRangeException nos delimitadores de retorno do WALKWebClient";
                case 23:
                    return "Delimitadores de retorno do WALKWebClient nao especificados";
                default:
                    return "";
            }
        }
    }

}
