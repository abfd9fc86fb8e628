/*
 * Holds per-connection state for one terminal: socket, worker thread, timestamps, buffers, frame
 * and retry counters, byte counts and the WALKServer_BL running its transaction. The public fields
 * are read and written directly by WALKServer and that transaction object.
 */
using System;
using System.Threading;

namespace BRIVONOR.TCPIP
{
    public class Cliente
    {
        public int _SocketNumber;

        public Thread _processo;

        public string _OldBuffer;

        public DateTime _horaConexao;

        public DateTime _horaDesconexao;

        public DateTime _horaUltimoEnvio;

        public string _erros;

        public int _numframe;

        public string[] _frames;

        public string _assinatura;

        public string _numpos;

        public string _lastAck;

        public int _retentativa;

        public string _versaoWALK;

        public WALKServer_BL _transacao;

        public string _firstBuf;

        public int _bytesEnviados;

        public int _bytesRecebidos;


        public enum STATUS
        {
            WORKING, IDLE
        };

        public STATUS _status;

        public Boolean ConexaoFechada;

        public int _numTransacao;


        public Cliente()
        {
        }


    }




}
