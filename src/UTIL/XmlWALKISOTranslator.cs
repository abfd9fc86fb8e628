/*
 * Turns a terminal request into an ISO 8583 message, exchanges it with an authorizer over TCP, and
 * turns the reply back into the terminal's format. The constructor loads the rule file.
 * LogicaEspecifica, given a rule element, reads its attributes and takes one of two paths: it
 * answers an administrative message locally through concentradorTransacoes, or it converts the
 * comma-delimited buffer, records the transaction, sends it and converts the answer. Results go to
 * _ret, and failures set statusRetorno to a code from 40 to 47, which TraduzCodigoEspecifico turns
 * into text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using BRIVONOR.TCPIP;
using Trx.Messaging;
using Trx.Messaging.Iso8583;
using Trx.Messaging.Iso8583.Simulator;
using concentrador;

namespace BRIVONOR.UTIL
{
    public class XmlWALKISOTranslator : XmlBasicRule
    {
        private translator convert;
        private BRIVONOR.TCPIP.ClientTCPIP client;
        private Trx.Messaging.Iso8583.Iso8583Message message;
        private Trx.Messaging.Iso8583.Iso8583Message retMessage;
        private concentradorTransacoes concentradorTrans = new concentradorTransacoes();
        /// <summary>
        /// These contexts, created with size 2048, are shared by every parse and format in this
        /// instance and are cleared before each use.
        /// </summary>
        private ParserContext parserContext = new ParserContext(2048);
        private FormatterContext formatterContext = new FormatterContext(2048);
        private CustomizedIso8583Ascii1987MessageFormatter formatter = new CustomizedIso8583Ascii1987MessageFormatter();
     

        public XmlWALKISOTranslator(string filename)
        {
            OpenAndLoadRuleFile(filename);
            convert = new translator();

            client = new BRIVONOR.TCPIP.ClientTCPIP();
            
        }


        protected override void LogicaEspecifica(XmlElement xe)
        {
            string ipaut = "";
            int portaaut = 0;
            string retorno = "";
            int timeout = 0;
            string expression = "";

            string buf = _buf;
            string msgconvertida = "";
            string resp = "";
            string respfinal = "";
            Boolean headertamanho=false;
            Boolean isadministrative = false;
            

            // If any attribute read or conversion throws, the call ends with code 40 before any
            // message is handled.
            try
            {
                ipaut = GetValueAttribute(xe, "ip");
                portaaut = Convert.ToInt32(GetValueAttribute(xe, "porta"));
                retorno = GetValueAttribute(xe, "retorno");
                timeout = Convert.ToInt32(GetValueAttribute(xe, "timeout"));
                expression = GetValueAttribute(xe, "expression");
                headertamanho = Convert.ToBoolean(GetValueAttribute(xe, "headertamanho"));
                isadministrative = Convert.ToBoolean(GetValueAttribute(xe, "isadministrative"));
            }
            catch
            {
                statusRetorno = 40;
                return;
            }

            
            if (isadministrative)
            {
                try
                {
                    // With headertamanho set, the first two characters are a length header; it is
                    // dropped before parsing and rebuilt after formatting.
                    if (headertamanho)
                        buf = buf.Remove(0, 2);

                    
                    
                    parserContext.Clear();
                    parserContext.Write(buf);
                    message = (Iso8583Message) formatter.Parse(ref parserContext);
                    // RespondeSonda builds the reply to the parsed administrative message; nothing
                    // is sent to the authorizer on this path.
                    retMessage = concentradorTrans.RespondeSonda(message);
                    
                    formatterContext.Clear();
                    formatter.Format(retMessage, ref formatterContext);
                    resp = formatterContext.GetDataAsString();
                   

                    logger.WarnFormat("walkisotranslator administrative recv message : {0}", message.ToString());
                    logger.WarnFormat("walkisotranslator administrative send message : {0}", retMessage.ToString());



                    if (headertamanho)
                    {
                        // The new header is the two low bytes of the reply length, low byte first
                        // on a little-endian machine. For example, a 300-character reply gives
                        // characters 44 and 1.
                        byte[] dataSize = BitConverter.GetBytes(resp.Length);
                        resp = String.Format("{0}{1}{2}", Convert.ToChar(dataSize[0]), Convert.ToChar(dataSize[1]), resp);
                    }

                    _ret = resp;



                }
                catch
                {
                    statusRetorno = 41;
                    return;
                }
            }
            else
            {
                

                DateTime agora = DateTime.Now;
                // Fills time placeholders before conversion: at 14:05:09, hhmmss becomes 140509,
                // and mmdd becomes the two-digit month followed by the two-digit day.
                buf = buf.Replace("hhmmss", String.Format("{0:HH}{1:mm}{2:ss}", agora, agora, agora));
                buf = buf.Replace("mmdd", String.Format("{0:MM}{1:dd}", agora, agora));

                try
                {
                    // Converts from comma-delimited to ISO 8583 as directed by the rule's
                    // expression attribute; a failure gives code 41.
                    msgconvertida = convert.Converter(translator.TIPOPROTOCOLO.COMMADELIMITED, translator.TIPOPROTOCOLO.ISO8583, buf, expression, formatter);
                }
                catch
                {
                    statusRetorno = 41;
                    
                    return;

                }


                logger.Warn(string.Format("walkisotranslator send ({0}:{1}): {2}",ipaut,portaaut,msgconvertida));
                parserContext.Clear();
                parserContext.Write(msgconvertida);
                // The converted text is parsed back so it can be logged and passed to the
                // transaction store below.
                message = (Iso8583Message)formatter.Parse(ref parserContext);
                logger.WarnFormat("walkisotranslator decoded send message : {0}", message.ToString());

                try
                {
                    // A non-empty retorno means the rule expects an answer. The transaction is
                    // stored with 77 before sending and is updated from the reply afterwards.
                    if (retorno != "")
                    {
                        
                        concentradorTrans.GravaTransacao(message, 77);
            
                        int timeoutosocket=0;

                        if (!headertamanho)
                            resp = client.OpenSocketAndWaitBuffer(ipaut, portaaut, msgconvertida, timeout, ref timeoutosocket);
                        else
                            resp = client.OpenSocketAndWaitBufferWithHeader(ipaut, portaaut, msgconvertida, timeout, ref timeoutosocket);


                        // A timeout is shown by the ref value -1 and is checked before the
                        // empty-reply test, so it is reported as 42 and not as 43.
                        if (timeoutosocket == -1)
                        {
                            statusRetorno = 42;
                            return;
                        }

                        if (resp == "")
                        {
                            statusRetorno = 43;
                            return;
                        }


                        //atualiza transação no BD
                        if (resp != "")
                        {
                            parserContext.Clear();
                            parserContext.Write(resp);
                            message = (Iso8583Message)formatter.Parse(ref parserContext);


                            // Field 39 is the ISO 8583 response code. A value of 0, such as "00",
                            // updates the record with 77, and any other value updates it with 0. A
                            // non-numeric code throws here and is reported as 44.
                            if (Convert.ToInt32(message.Fields[39].ToString()) != 0)
                            {
                                concentradorTrans.AtualizaTransacao(message, 0, false);
                            }
                            else
                            {
                                concentradorTrans.AtualizaTransacao(message, 77, false);
                            }
                        }
                    }
                    else//transação sem retorno apenas grava no detail
                    {
                        //atualiza transação no BD
                        concentradorTrans.AtualizaTransacao(message, 0, true);

                        // When no answer is expected, the record is updated first and the message
                        // is sent without waiting, so resp stays empty.
                        if (!headertamanho)
                            client.OpenSocketAndSendBuffer(ipaut, portaaut, msgconvertida, false);
                        else
                            client.OpenSocketAndSendBuffer(ipaut, portaaut, msgconvertida, true);

                    }
                }
                catch
                {
                    statusRetorno = 44;
                    return;
                }

                

                // On the no-answer path, resp is empty here and message is still the sent request,
                // so both logs show the request side.
                logger.Warn(string.Format("walkisotranslator recv ({0}:{1}): {2}", ipaut, portaaut, resp));
                logger.WarnFormat("walkisotranslator decoded recv message : {0}", message.ToString());

                if (retorno != "")
                {
                    
                    try
                    {

                        // Converts the ISO reply into a formatted string as directed by retorno; a
                        // failure gives 45.
                        resp = convert.Converter(translator.TIPOPROTOCOLO.ISO8583, translator.TIPOPROTOCOLO.FORMATTEDSTRING, resp, retorno,formatter);

                    }
                    catch
                    {
                        statusRetorno = 45;
                        return;
                    }
                }

                if (retorno != "")
                {
                    try
                    {
                        // Expands the BIT1 and SPLIT instructions left in the converted text; a
                        // failure gives 46.
                        resp = AnalisaInstrucoesConversao(resp);
                    }
                    catch
                    {
                        statusRetorno = 46;
                        return;
                    }
                }



                // Without retorno, the reply is the rule element's own content: CDATA markers are
                // stripped, leading CR and LF are removed, and everything after the last double
                // quote is cut. An empty body, or one made only of line breaks, indexes past the
                // end and sets 47, but unlike the other failures it still reaches the _ret
                // assignment.
                if (retorno == "")
                {
                    //resposta
                    try
                    {
                        resp = xe.InnerXml;
                        resp = resp.Replace("<![CDATA[", "");
                        resp = resp.Replace("]]>", "");
                        for (int x = 0; resp[x] == '\r' || resp[x] == '\n'; resp = resp.Remove(x, 1)) ;
                        int pos = resp.LastIndexOf('"');
                        if (pos != -1)
                            resp = resp.Remove(pos + 1);
                    }
                    catch
                    {
                        statusRetorno = 47;
                    }
                }

                _ret = resp;
            }

        }


        /// <summary>
        /// Rewrites two inline instructions until none remain. BIT1[x...] becomes 0 for F, 1 for D
        /// and 2 for C, and any other letter is kept as it is. For D, the text after the letter is
        /// appended as a new msgDisplay item, or a single space if it is empty. For example,
        /// BIT1[Dhello] becomes 1 and adds ,"msgDisplay=hello".
        /// </summary>
        protected string AnalisaInstrucoesConversao(string buffer)
        {

            /*BIT1[F,D,C{descrição}] -> START*/
            int pos = -1;

            while ((pos = buffer.IndexOf("BIT1")) != -1)
            {
                string parametro1 = buffer.Substring(pos + 5, 1);
                int pos2 = buffer.IndexOf(']', pos);
                string replace = buffer.Substring(pos, pos2 + 1 - pos);

                switch (parametro1)
                {
                    case "F":
                        parametro1 = "0";
                        break;
                    case "D":
                        parametro1 = "1";
                        break;
                    case "C":
                        parametro1 = "2";
                        break;
                }

                buffer = buffer.Replace(replace, parametro1);


                if (parametro1 == "1")
                {
                    replace = replace.Replace("BIT1[", "");
                    replace = replace.Replace("]", "");
                    buffer += String.Format(",\"msgDisplay={0}\"", replace.Remove(0, 1)==""?" ":replace.Remove(0, 1));
                }

            }
            /*BIT1[F,D,C{descrição}] -> END*/

            /*SPLIT -> START*/
            pos = -1;
            // SPLIT[...] inside a quoted name=value item expands into one item per @-separated
            // part, named name_0, name_1 and so on. The first part loses its first character, and
            // empty parts become a space. For example, "card=SPLIT[xA@B]" becomes
            // "card_0=A","card_1=B".
            while ((pos = buffer.IndexOf("SPLIT")) != -1)
            {
                int pos1 = buffer.IndexOf('[', pos);
                int pos2 = buffer.IndexOf(']', pos1);
                string subbuffer_esp = buffer.Substring(pos1 + 1, pos2 - pos1 - 1);

                int pos_aux = pos;
                while (buffer[pos_aux] != '"') 
                    pos_aux--;
                string nomevar = buffer.Substring(pos_aux + 1, buffer.IndexOf('=', pos_aux) - pos_aux - 1);

                int i = 0;
                string[] lista = subbuffer_esp.Split('@');
                string geracao = "";

                foreach (string item in lista)
                {
                    string resultado = item;

                    if (resultado == "")
                        resultado = " ";


                    if(i==0)
                        resultado=resultado.Remove(0,1);


                    geracao += String.Format("\"{0}_{1}={2}\",", nomevar, i, resultado == "" ? " " : resultado);
                    i++;
                }

                string replace = buffer.Substring(pos_aux, buffer.IndexOf('"', pos_aux + 1) - pos_aux + 1);
                geracao = geracao.Remove(geracao.Length - 1);
                buffer = buffer.Replace(replace, geracao);

            }
            /*SPLIT -> STOP*/

            return buffer;
        }



        /// <summary>
        /// Maps codes 40 to 47 set by LogicaEspecifica to messages; any other code gives an empty
        /// string.
        /// </summary>
        protected override string TraduzCodigoEspecifico(int coderro)
        {

            switch (coderro)
            {
                case 40:
                    return "Erro nos parametros do WALKISOTranslator";
                case 41:
                    return "Erro na conversao do protocolo de entrada para ISO8583. Expression incorreta ou campos incorretos";
                case 42:
                    return "Timeout na comunicacao com autorizador";
                case 43:
                    return "Autorizador respondeu '' ou formato nao ASCII";
                case 44:
                    return "Erro na conexao com o autorizador";
                case 45:
                    return "Erro na conversao do ISO8583 para comma delimited. Retorno incorreto ou campos incorretos";
                case 46:
                    return "Erro no processamento de instrucoes especificas como SPLIT e BIT1";
                case 47:
                    return "Erro na formatacao do retorno dentro da tag <regra>";
                default:
                    return "";
            }
        }


    }
}
