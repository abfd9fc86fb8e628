/*
 * Accepts terminal connections over plain TCP or SSL, keeps one Cliente per socket, and runs each
 * transaction on its own thread through WALKServer_BL. Events from the active listener arrive in
 * myserver_EVENTO or myserverSSL_EVENTO. A received buffer goes to Client_Start, which creates or
 * updates the Cliente and calls IniciaThreadComCliente. A closed socket goes to Client_Closed. The
 * worker reports back through _transacao_WALKServerEvent, which either sends a reply with
 * EnviaResposta or closes the client and updates the counters, while EVENTOGUI passes connect,
 * traffic, disconnect and error notices to a subscriber.
 */
using System;
using System.Collections;
using System.Threading;
using BRIVONOR.UTIL;
using log4net;
using BRIVONOR.POSXML;


namespace BRIVONOR.TCPIP
{
    public class WALKServer
    {
        public delegate void EventHandler(int SocketNumber, EVENTOCLIENTGUI EventID, Cliente Client);

        /// <summary>
        /// A handler must be attached before the first client connects, because Client_Start,
        /// Client_Closed and the error path invoke it directly.
        /// </summary>
        public event EventHandler EVENTOGUI;

        public enum EVENTOCLIENTGUI
        {
            CONECTADO,
            COMUNICANDO,
            DESCONECTADO,
            ERRO
        };

        protected  ILog logger = LogManager.GetLogger("walkserver");

        ServidorTCPIP myserver;

        ServidorTCPIPSSL myserverSSL;

        /// <summary>
        /// Keyed by socket number. Hashtable.Synchronized serializes each single operation, since
        /// the table is reached both from listener callbacks and from WALKServer_BL events.
        /// </summary>
        Hashtable clientes = Hashtable.Synchronized(new Hashtable());

        string _caminhoAplicativos = "";

        /// <summary>
        /// Counts new connections and also supplies each Cliente's _numTransacao; the OK and ERRO
        /// counts below are raised only by worker events.
        /// </summary>
        int qtde_transacoes = 0;

        int totalBytesEnviados = 0;

        int totalBytesRecebidos = 0;

        int qtde_transacoesOK = 0;

        int qtde_transacoesERRO = 0;

        int _sizeFrame;

        PosXML mycompiler = new PosXML();

        CrcAndConversion cWrap = new CrcAndConversion();

        string _ip_aut = "";

        int _porta_aut = 0;

        Boolean _isSSL;

        string _certificatename = "";

        /// <summary>
        /// Only one of myserver and myserverSSL is created, chosen by isSSL, and every later call
        /// branches on that same flag. The event handler is attached before Iniciar so it is in
        /// place once the listener starts.
        /// </summary>
        public WALKServer(int portaListen, string caminhoAplicativos, int sizeFrame, string ip_aut, int porta_aut, Boolean isSSL, string certificatename)
        {
            _caminhoAplicativos = caminhoAplicativos;
            _sizeFrame = sizeFrame;
            clientes.Clear();
            _ip_aut = ip_aut;
            _porta_aut = porta_aut;
            _isSSL = isSSL;
            _certificatename = certificatename;

            if (!_isSSL)
            {
                myserver = new ServidorTCPIP();
            }
            else
            {
                myserverSSL = new ServidorTCPIPSSL();
            }

            if (!_isSSL)
            {
                myserver.EVENTO += new ServidorTCPIP.EventHandler(myserver_EVENTO);
            }
            else
            {
                myserverSSL.EVENTO += new ServidorTCPIPSSL.EventHandler(myserverSSL_EVENTO);
            }


            if (!_isSSL)
            {
                myserver.Iniciar(portaListen);
            }
            else
            {
                myserverSSL.Iniciar(portaListen,_certificatename);
            }


        }

        /// <summary>
        /// Stops the active listener and clears the client table without calling Client_Closed, so
        /// no DESCONECTADO events or byte totals are produced for clients still connected.
        /// </summary>
        public  void Stop()
        {
            if (!_isSSL)
            {
                myserver.Parar();
            }
            else
            {
                myserverSSL.Parar();
            }

            clientes.Clear();
            myserver = null;
            myserverSSL = null;

            
        }

        /// <summary>
        /// Mirrors myserver_EVENTO for the SSL listener, adding SOCKET_SSLOK, which is only logged.
        /// </summary>
        void myserverSSL_EVENTO(int SocketNumber, ServidorTCPIPSSL.TIPO_EVENTO EventID, string Msg)
        {
            switch (EventID)
            {
                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_CLOSED:
                    logger.Debug("SOCKET_CLOSED:(SOCKET:" + SocketNumber.ToString() + ")");
                    Client_Closed(SocketNumber);
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_ERROR:
                    logger.Warn("SOCKET_ERROR:" + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_OPENED:
                    logger.Debug("Cliente conectado : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_RECEIVED:
                    logger.Debug("Recebido : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    Client_Start(SocketNumber, Msg);
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_SENDED:
                    logger.Debug("Enviado : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_STARTED:
                    logger.Debug("Socket Iniciado : " + Msg);
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_STOPPED:
                    logger.Warn("Parando Servidor : " + Msg);
                    break;

                case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_SSLOK:
                    logger.Debug("SSL: " + Msg);
                    break;

                default:
                    break;


            }
        }


        /// <summary>
        /// Only SOCKET_RECEIVED and SOCKET_CLOSED change client state; every other event is only
        /// logged.
        /// </summary>
        void myserver_EVENTO(int SocketNumber, ServidorTCPIP.TIPO_EVENTO EventID, string Msg)
        {
            
            switch (EventID)
            {
                case ServidorTCPIP.TIPO_EVENTO.SOCKET_CLOSED:
                    logger.Debug("SOCKET_CLOSED:(SOCKET:" + SocketNumber.ToString() + ")");
                    Client_Closed(SocketNumber);
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_ERROR:
                    logger.Warn("SOCKET_ERROR:" + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_OPENED:
                    logger.Debug("Cliente conectado : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_RECEIVED:
                    logger.Debug("Recebido : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    Client_Start(SocketNumber, Msg);
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_SENDED:
                    logger.Debug("Enviado : " + Msg + " (SOCKET:" + SocketNumber.ToString() + ")");
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_STARTED:
                    logger.Debug("Socket Iniciado : " + Msg);
                    break;

                case ServidorTCPIP.TIPO_EVENTO.SOCKET_STOPPED:
                    logger.Warn("Parando Servidor : " + Msg);
                    break;

                default:
                    break;
            }
            
        }

        /// <summary>
        /// The first buffer on a socket creates a Cliente, counts it as a new transaction and
        /// raises CONECTADO; later buffers raise COMUNICANDO. In both cases the buffer becomes
        /// _OldBuffer before IniciaThreadComCliente decides whether to start work.
        /// </summary>
        public void Client_Start(int SocketNumber, String buffer)
        {
            Cliente cli = (Cliente)clientes[SocketNumber];


            if (cli == null)
            {
                qtde_transacoes++;

                cli = new Cliente();

                cli._SocketNumber = SocketNumber;
                cli._processo = null;
                cli._OldBuffer = "";
                cli._firstBuf = buffer;
                cli._horaConexao = DateTime.Now;
                // Convert.ToDateTime(null) returns DateTime.MinValue, which marks these times as
                // not yet set.
                cli._horaDesconexao = Convert.ToDateTime(null);
                cli._horaUltimoEnvio = Convert.ToDateTime(null);
                cli._numframe = -1;
                cli._assinatura = "";
                cli._numpos = "";
                cli._retentativa = 0;
                cli._lastAck = "9999";
                cli._versaoWALK = "";
                cli._transacao = null;
                cli._bytesEnviados = 0;
                cli._bytesRecebidos = 0;
                cli._erros = "";
                cli.ConexaoFechada = false;
                cli._status = Cliente.STATUS.IDLE;
                cli._numTransacao = qtde_transacoes;




                clientes[SocketNumber] = cli;
                logger.Warn(("Terminal Conectado. Buffer: " + buffer + " (SOCKET: " + SocketNumber + ")"));
                EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.CONECTADO, cli);
            }
            else
            {
                logger.Info(("Comando recebido. Buffer: " + buffer + " (SOCKET:" + SocketNumber + " , NUM. POS:" + cli._numpos + ")"));
                EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.COMUNICANDO, cli);
            }

            cli._OldBuffer = buffer;
           

            IniciaThreadComCliente(SocketNumber);
        }

        /// <summary>
        /// Starts a worker only when the client is IDLE and the buffer is not a retransmission. A
        /// buffer equal to the first one counts as a retransmission once _numframe is no longer -1.
        /// For example, if the opening buffer arrives again while _numframe is 2, retransmissao is
        /// true and nothing starts.
        /// </summary>
        public void IniciaThreadComCliente(int Sock)
        {
            Cliente _Client;

            Boolean retransmissao = false;



            _Client = (Cliente)clientes[Sock];

            if (_Client != null)
            {

                if (_Client._OldBuffer == _Client._firstBuf)
                {
                    if (_Client._numframe != -1)
                    {
                        retransmissao = true;
                    }
                }

                if (_Client._status == Cliente.STATUS.IDLE && !retransmissao)/*Abre uma thread para cada cliente*/
                {
                    // A new WALKServer_BL is built for each worker start, with the client passed
                    // by ref. Its event handler is attached before the thread runs, so replies and
                    // close notices reach this server.
                    _Client._transacao = new WALKServer_BL(_caminhoAplicativos,_sizeFrame, ref _Client, _ip_aut, _porta_aut);
                    _Client._transacao.WALKServerEvent+= new WALKServerEventHandler(_transacao_WALKServerEvent);

                    _Client._processo = new Thread(new ThreadStart(_Client._transacao.TrataCliente));
                    // Status becomes WORKING before Start, so a buffer that arrives meanwhile does
                    // not launch a second worker; EnviaResposta sets it back to IDLE.
                    _Client._status = Cliente.STATUS.WORKING;

                    _Client._processo.Start();
                }

            }



        }

        /// <summary>
        /// ERRORCLIENT counts an error, raises ERRO and closes without DESCONECTADO. CLOSECLIENT
        /// counts a success and closes with DESCONECTADO. SENDTOCLIENT writes the message to the
        /// socket.
        /// </summary>
        private void _transacao_WALKServerEvent(object sender, WALKServerEventArgs e)
        {
            switch (e.ret)
            {
                case WALKServer_BL.EVENTOBL.ERRORCLIENT:
                    logger.Warn(e.ret.ToString() + ":" + e.Msg);
                    qtde_transacoesERRO++;


                    Cliente _Client = (Cliente)clientes[e.SocketNumber];
                    if (_Client != null)
                    {
                        EVENTOGUI(e.SocketNumber, EVENTOCLIENTGUI.ERRO, _Client);

                    }

                    Client_Closed(e.SocketNumber, false);
                    break;

                case WALKServer_BL.EVENTOBL.CLOSECLIENT:
                    logger.Debug(e.ret.ToString() + ":" + e.Msg);
                    qtde_transacoesOK++;

                    Client_Closed(e.SocketNumber);

                    break;

                case WALKServer_BL.EVENTOBL.SENDTOCLIENT:

                    EnviaResposta(e.SocketNumber, e.Msg);

                    break;
            }
        }

        /// <summary>
        /// Sockets with no entry are ignored. After the send, the client returns to IDLE, which
        /// lets the next received buffer start a new worker.
        /// </summary>
        public void EnviaResposta(int SocketNumber, string msg)
        {
           

            Cliente _Client = (Cliente)clientes[SocketNumber];
                 
            if (_Client != null)
            {

                _Client._horaUltimoEnvio = DateTime.Now;
                if (!_isSSL)
                {
                    myserver.Send(SocketNumber, msg);
                }
                else
                {
                    myserverSSL.Send(SocketNumber, msg);
                }

                _Client._status = Cliente.STATUS.IDLE;



            }
        }

        public void Client_Closed(int SocketNumber)
        {
            Client_Closed(SocketNumber, true);
        }

        /// <summary>
        /// Byte totals, the duration log and the DESCONECTADO event apply only to clients that had
        /// a worker thread. The entry is removed in every case, so a later buffer on the same
        /// socket number is treated as a new connection.
        /// </summary>
        public void Client_Closed(int SocketNumber, Boolean lancarEventoGUI)
        {
           
            Cliente _Client = (Cliente)clientes[SocketNumber];

            
            if (_Client != null)
            {

                if (_Client._processo != null)
                {
                    _Client.ConexaoFechada = true;

                    _Client._horaDesconexao = DateTime.Now;

                    TimeSpan scoreSpan = _Client._horaDesconexao.Subtract(_Client._horaConexao);
                    
                    

                    totalBytesEnviados += _Client._bytesEnviados;
                    totalBytesRecebidos += _Client._bytesRecebidos;

                    

                     logger.Info("Fechando conexao com o cliente, fechando processo. (SOCKET:" + SocketNumber.ToString() + ")");
                     logger.Warn("Tempo gasto no processo: " + scoreSpan.TotalSeconds + " segundos . (SOCKET:" +
                     _Client._SocketNumber + " , NUM. POS:" + _Client._numpos + ")");


                     if (lancarEventoGUI)
                     {
                         EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.DESCONECTADO, _Client);

                    }
                }


                if (_Client._transacao != null)
                {
                    _Client._transacao = null;
                }

                clientes.Remove(SocketNumber);
            }
        }

        /// <summary>
        /// Copies the counters out through ref parameters; qtde_sockets is the number of clients
        /// currently in the table.
        /// </summary>
        public void Stats(ref int _qtde_transacoes,ref int _qtde_transacoesOK,ref int _qtde_transacoesERRO, ref int qtde_sockets, 
            ref int _totalBytesEnviados, ref int _totalBytesRecebidos)
        {
            qtde_sockets = clientes.Count;
            _qtde_transacoes=qtde_transacoes;
            _qtde_transacoesOK = qtde_transacoesOK;
            _qtde_transacoesERRO = qtde_transacoesERRO;
            
            _totalBytesEnviados = totalBytesEnviados;
            _totalBytesRecebidos = totalBytesRecebidos;
        }
    }

}
