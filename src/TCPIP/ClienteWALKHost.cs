/*
 * Per-connection state on the host side, including the WALKHostBL transaction and the reply and
 * error text that WALKSimulatorBL records.
 */
using System;
using System.Threading;

namespace BRIVONOR.TCPIP
{
    public class ClienteWALKHost
    {
        public int _SocketNumber;

        public Thread _processo;

        public WALKHostBL _transacao;

        public string _OldBuffer;

        public DateTime _horaConexao;

        public DateTime _horaDesconexao;

        public int _bytesEnviados;

        public int _bytesRecebidos;


        public Boolean ConexaoFechada;

        public int _numTransacao;
        public string _resposta;
        public string _erros;


        public ClienteWALKHost()
        {


        }


    }
}
