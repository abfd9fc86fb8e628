/*
 * Forwards a terminal buffer to an authorizer over TCP without protocol conversion and returns the
 * reply. LogicaEspecifica reads the target and options from the rule element. It optionally
 * prefixes headersend and removes up to two configured values from the buffer, then sends it and
 * waits for the reply. It prefixes headerrecv to the reply and stores the result in _ret. Failures
 * set statusRetorno to 50, 52, 53 or 54, which TraduzCodigoEspecifico translates.
 */
using System;
using System.Xml;
using BRIVONOR.TCPIP;

namespace BRIVONOR.UTIL
{
    public class XmlWALKRouter:XmlBasicRule 
    {

        private BRIVONOR.TCPIP.ClientTCPIP client;


        public XmlWALKRouter(string filename)
        {

            OpenAndLoadRuleFile(filename);
            client = new BRIVONOR.TCPIP.ClientTCPIP();
            
        }


        protected override void LogicaEspecifica(XmlElement xe)
        {
            string ipaut = "";
            int portaaut = 0;
            int timeout = 0;
            string headersend = "";
            string headerrecv = "";
            Boolean stripbufvalue = false;
            Boolean stripbufvalue2 = false;
           

            string buf = _buf;
            string resp = "";
            string respfinal = "";

            try
            {

                ipaut = GetValueAttribute(xe, "ip");
                portaaut = Convert.ToInt32(GetValueAttribute(xe, "porta"));
                timeout = Convert.ToInt32(GetValueAttribute(xe, "timeout"));
                headersend = GetValueAttribute(xe, "headersend");
                headerrecv = GetValueAttribute(xe, "headerrecv");
                stripbufvalue = Convert.ToBoolean(GetValueAttribute(xe, "stripbufvalue"));

            }
            catch
            {
                statusRetorno = 50;
                return;
            }

            // stripbufvalue2 is optional: if reading or converting it throws, it falls back to
            // false instead of failing the rule.
            try
            {
                 stripbufvalue2 = Convert.ToBoolean(GetValueAttribute(xe, "stripbufvalue2"));
            }
            catch
            {
                 stripbufvalue2 = false;
            }

            // headersend is inserted before stripping, so a bufvalue that also appears in the
            // header is removed from the header as well.
            if (headersend != "")
            {
                buf=buf.Insert(0, headersend);
            }


            if(stripbufvalue)
            {
                buf = buf.Replace(GetValueAttribute(xe, "bufvalue"), "");
            }

            if (stripbufvalue2)
            {
                buf = buf.Replace(GetValueAttribute(xe, "bufvalue2"), "");
            }

             

            logger.Warn(string.Format("walkrouter send ({0}:{1}): {2}", ipaut, portaaut, buf));

            try
            {
                
                int timeoutosocket=0;
                resp = client.OpenSocketAndWaitBuffer(ipaut, portaaut, buf, timeout,ref timeoutosocket);


                // A timeout, reported through the ref value -1, is tested before the empty-reply
                // check, so it yields 52 and not 53.
                if (timeoutosocket == -1)
                {
                    statusRetorno = 52;
                    return;
                }


                if (resp == "")
                {
                    statusRetorno = 53;
                    return;
                }
                
            }
            catch
            {
                statusRetorno = 54;
                return;
            }

            if (headerrecv != "")
            {
                respfinal = resp.Insert(0, headerrecv);
            }
            else
            {
                respfinal = resp;
            }


            // The logged value is resp, without headerrecv.
            logger.Warn(string.Format("walkrouter recv w/ header ({0}:{1}): {2}", ipaut, portaaut, resp));

            
            _ret = respfinal;

        }

        protected override string TraduzCodigoEspecifico(int coderro)
        {
            
            switch (coderro)
            {
                case 50:
                    return "Erro nos parametros do WALKRouter";
                case 52:
                    return "Timeout na comunicacao com autorizador";
                case 53:
                    return "Autorizador respondeu '' ou formato nao ASCII";
                case 54:
                    return "Erro na conexao com o autorizador";
                default:
                    return "";
            }
        }

     
    }
}
