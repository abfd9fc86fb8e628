/*
 * Builds a host-side reply from the rule layout file and sends it. It records the reply and
 * translated error text on the host client and closes the client with true only when the return
 * code is 0.
 */
using BRIVONOR.UTIL;

namespace BRIVONOR.TCPIP
{
    public class WALKSimulatorBL:WALKHostBL 
    {

        string pathLayoutRegras = "";

        public WALKSimulatorBL(string _pathLayoutRegras)
        {
            pathLayoutRegras = _pathLayoutRegras;
        }


        public override void LogicaEspecifica()
        {
            string buf="";
            string error = "";

            XmlWALKAllInterfaces xwalkbasic = new XmlWALKAllInterfaces(pathLayoutRegras);
            int ret=xwalkbasic.GeraRespostaAutorizador(ClienteWALKHost._OldBuffer, ref buf);

            error = xwalkbasic.TraduzCodigoErro(ret);
            logger.Debug(error);

            ClienteWALKHost._resposta = buf;
            ClienteWALKHost._erros = error;

            // An empty reply goes out as a single space.
            if (buf == "")
                buf = " ";

            EnviaResposta(buf);

            if (ret == 0)
            {
                FechaCliente(true);
            }
            else
            {
                FechaCliente(false);
            }
        }
        
    }
}
