/*
 * Connects a socket server to per-connection request logic. The plain ServidorTCPIP, or a
 * ServidorTCPIPSSL started with the certificate name when IsSSL is set, reports socket events
 * here. Each received buffer becomes a ClienteWALKHost record in clientes and starts a worker
 * thread running a logic object chosen by TipoBL. That object answers through WALKServerEvent,
 * which either sends replies back through the same server by socket number or closes the record.
 * Port, SSL flag, certificate and TipoBL must be set before Start, and EVENTOGUI reports connects,
 * messages, errors and disconnects.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using log4net.Appender;

namespace BRIVONOR.TCPIP
{
	public abstract class WALKHost
	{
		protected log4net.ILog logger= log4net.LogManager.GetLogger("walkhost");
		
		//Servidor
		private ServidorTCPIP myserver;
		private ServidorTCPIPSSL myserverSSL;
		private int  portaListen=0;
		private bool _isSSL=false;
		private string _certificatename="";
		
		/// <summary>
		/// Counters shared by the event handlers: qtde_transacoes counts client records created,
		/// and the OK and ERRO ones count CLOSECLIENT and ERRORCLIENT events.
		/// </summary>
		private int qtde_transacoes=0;
		private int totalBytesEnviados =0;
		private int totalBytesRecebidos =0;
		private int qtde_transacoesOK=0;
		private int qtde_transacoesERRO=0;
		/// <summary>
		/// Client records keyed by the server's socket number; an entry lives from the first
		/// received buffer until Client_Closed or Stop.
		/// </summary>
		private Hashtable clientes=Hashtable.Synchronized(new Hashtable());
		private string _tipoBL="";

		//delegate - Evento p/ GUI
		public enum EVENTOCLIENTGUI
		{
			CONECTADO, COMUNICANDO, DESCONECTADO, ERRO
		}	

		/// <summary>
		/// Handlers must be attached before clients arrive, since EVENTOGUI is raised with no null
		/// check.
		/// </summary>
		public delegate void EventHandler(int SocketNumber,  EVENTOCLIENTGUI EventID, ClienteWALKHost Client);

		//Evento p/ GUI
		public event EventHandler EVENTOGUI;
		
		public virtual int PortaWALKHost
		{
			get {return portaListen;}
			set {portaListen=value;}
		}
		public virtual bool IsSSL
		{
			get {return _isSSL;}
			set {_isSSL=value;}
		}
		public virtual string CertificateName
		{
			get {return _certificatename;}
			set {_certificatename=value;}
		}
		
		public void Start()
		{
			// A port of 0 counts as unset; Stop puts it back to 0, so the port must be set again
			// before a restart.
			if(portaListen==0){throw new Exception(" Configure porta antes de iniciar uma interface ");}
			
				
				if(!_isSSL)
					myserver=new ServidorTCPIP();
				else
					myserverSSL=new ServidorTCPIPSSL();
				
				
				// Only one of the two servers is built and wired per Start, chosen by IsSSL at
				// this moment; sends and Stop read _isSSL again later, so it must not change while
				// running.
				if(!_isSSL)
					myserver.EVENTO += new ServidorTCPIP.EventHandler(myserver_EVENTO);
				else
					myserverSSL.EVENTO += new ServidorTCPIPSSL.EventHandler(myserverSSL_EVENTO);
				
				if(!_isSSL)
					myserver.Iniciar(portaListen);
				else
					myserverSSL.Iniciar(portaListen,_certificatename);
		}

		public void Stop()
		{
			if(!_isSSL)
				myserver.Parar();
			else
				myserverSSL.Parar();
			
			
            // Records are dropped without Client_Closed, so no DESCONECTADO events are raised and
            // their byte counts never reach the totals.
            clientes.Clear();

            portaListen=0;
			myserver=null;
		}
		
		/// <summary>
		/// Only SOCKET_RECEIVED and SOCKET_CLOSED change state; SOCKET_OPENED is just logged, so a
		/// connection that never sends data gets no client record.
		/// </summary>
		private void myserver_EVENTO(int SocketNumber, ServidorTCPIP.TIPO_EVENTO EventID,  string Msg)
		{
			switch(EventID)
			{
				case ServidorTCPIP.TIPO_EVENTO.SOCKET_CLOSED:
					logger.Debug("SOCKET_CLOSED:(SOCKET:" + SocketNumber.ToString() +")");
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
			}
		}
		
			private void myserverSSL_EVENTO(int SocketNumber, ServidorTCPIPSSL.TIPO_EVENTO EventID,  string Msg)
		{
			switch(EventID)
			{
				case ServidorTCPIPSSL.TIPO_EVENTO.SOCKET_CLOSED:
					logger.Debug("SOCKET_CLOSED:(SOCKET:" + SocketNumber.ToString() +")");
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
					logger.Debug("SSL: "+Msg);
					
					break;
			}
		}
		
		/// <summary>
		/// Runs on the server's receive path for every buffer from a socket. The first buffer
		/// creates the record and raises CONECTADO, and later ones raise COMUNICANDO; each one
		/// starts a fresh worker thread.
		/// </summary>
		private void Client_Start(int SocketNumber, string buffer)
		{
			ClienteWALKHost Client=(ClienteWALKHost)clientes[SocketNumber];
			if(Client==null)
			{
				// The counter is bumped before the record takes it, so the first client gets
				// _numTransacao 1 and the third gets 3.
				qtde_transacoes++;
				
				Client=new ClienteWALKHost();
				Client._horaConexao=DateTime.Now;
				Client._horaDesconexao=Convert.ToDateTime(null);
                Client._OldBuffer = "";
                Client._processo = null;
				Client._SocketNumber=SocketNumber;
				Client._transacao=null;
                Client._bytesEnviados = 0;
                Client._bytesRecebidos = 0;
                Client.ConexaoFechada=false;
                Client._numTransacao = qtde_transacoes;
                Client._resposta = "";
                Client._erros = "";
                clientes[SocketNumber] = Client;

				logger.Warn("Cliente Conectado. Buffer: " + buffer + " (SOCKET: " + SocketNumber + ")" );

				EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.CONECTADO, Client);
			}
			else
			{
				logger.Warn("Comando recebido. Buffer: " + buffer + " (SOCKET:" + SocketNumber + ")");
				EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.COMUNICANDO, Client);
			}
			// Stored before the thread starts, because the logic reads the buffer from the record,
			// not from a parameter.
			Client._OldBuffer=buffer;
			IniciaThreadComCliente(SocketNumber);

		}
		
		/// <summary>
		/// Builds a new logic object per received buffer, replacing any earlier one on the record,
		/// and runs its TrataCliente on a new foreground thread.
		/// </summary>
		private void IniciaThreadComCliente(int Sock)
		{
			ClienteWALKHost Cliente=(ClienteWALKHost)clientes[Sock];
			if(Cliente!= null)
			{
				string tipoBL=TipoBL;
				// TipoBL holds a logic name and its argument, e.g. "WALKSimulator,rules.xml" gives
				// retorno[0] "WALKSimulator" and retorno[1] "rules.xml".
				string[] retorno=tipoBL.Split(',');
				switch(retorno[0])
				{
					case "WALKSimulator":
					Cliente._transacao=new BRIVONOR.TCPIP.WALKSimulatorBL(retorno[1]);
					break;
					//Adicionar caso nova interface
				}
				Cliente._transacao.ClienteWALKHost=Cliente;
				Cliente._transacao.WALKServerEvent+= new WALKServerEventHandler(_transacao_WALKServerEvent);
				
				Cliente._processo = new Thread(Cliente._transacao.TrataCliente);
				Cliente._processo.Start();
			}
		}
		
		protected virtual string TipoBL
		{
			get {return _tipoBL;}
			set {_tipoBL= value;}
		}

		/// <summary>
		/// Raised from the worker thread. SENDTOCLIENT forwards a reply, CLOSECLIENT ends the
		/// client normally, and ERRORCLIENT ends it with ERRO instead of DESCONECTADO.
		/// </summary>
		private void _transacao_WALKServerEvent(object sender, WALKServerEventArgs e)
		{
			switch(e.ret)
			{
				case WALKServer_BL.EVENTOBL.ERRORCLIENT:
					logger.Warn(e.ret.ToString() + ":" + e.Msg);
					qtde_transacoesERRO++;
					ClienteWALKHost c = (ClienteWALKHost)clientes[e.SocketNumber];
					if (c != null)
						EVENTOGUI(e.SocketNumber, EVENTOCLIENTGUI.ERRO, c);
					// ERRO has already told the GUI, so false skips the DESCONECTADO event.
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
		/// A reply goes out only while the socket still has a record; after Client_Closed it is
		/// dropped silently.
		/// </summary>
		private void EnviaResposta(int SocketNumber, string msg)
		{
			ClienteWALKHost cli=(ClienteWALKHost)clientes[SocketNumber];
			if(cli!=null)
			{
				if(!_isSSL)
					myserver.Send(SocketNumber, msg);
				else
					myserverSSL.Send(SocketNumber,msg);
			}
		}

		public void Client_Closed(int SocketNumber)
		{
			Client_Closed(SocketNumber, true);
		}

		/// <summary>
		/// Both the server's SOCKET_CLOSED and the logic's CLOSECLIENT lead here for the same
		/// socket, so it can run twice; the second call finds no record and does nothing. Only the
		/// host's record is removed; the connection stays with the server classes.
		/// </summary>
		public void Client_Closed(int SocketNumber, bool lancarEventoGUI)
		{
			ClienteWALKHost Cliente=(ClienteWALKHost)clientes[SocketNumber];

			if(Cliente!=null)
			{
				// Byte totals, the elapsed-time log and DESCONECTADO apply only to a record whose
				// worker thread was started.
				if(Cliente._processo!=null)
				{
					Cliente.ConexaoFechada=true;
					Cliente._horaDesconexao = DateTime.Now;
					TimeSpan diferenca= Cliente._horaDesconexao.Subtract(Cliente._horaConexao);

					totalBytesEnviados += Cliente._bytesEnviados;
					totalBytesRecebidos += Cliente._bytesRecebidos;
					logger.Info("Fechando conexao com o cliente, fechando processo. (SOCKET:" + SocketNumber.ToString() +")" + lancarEventoGUI.ToString());
					logger.Warn(String.Format("Tempo gasto no processo: {0} segundos . (SOCKET:{1})",diferenca.TotalSeconds, Cliente._SocketNumber ));

					if(lancarEventoGUI)
						EVENTOGUI(SocketNumber, EVENTOCLIENTGUI.DESCONECTADO, Cliente);
				}
				if(Cliente._transacao!=null)
				{
					Cliente._transacao=null;
				}
				
				clientes.Remove(SocketNumber);
			}
		}

		/// <summary>
		/// Copies a snapshot of the counters into the caller's variables; qtde_sockets is the
		/// number of live client records, not of open server sockets.
		/// </summary>
		public void Stats( ref int _qtde_transacoes, ref int _qtde_transacoesOK, ref int _qtde_transacoesERRO, ref int qtde_sockets , ref int _totalBytesEnviados, ref int _totalBytesRecebidos)
		{
			qtde_sockets = clientes.Count;
			_qtde_transacoes = this.qtde_transacoes;
			_qtde_transacoesOK = this.qtde_transacoesOK;
			_qtde_transacoesERRO = this.qtde_transacoesERRO;
			_totalBytesEnviados = this.totalBytesEnviados;		
			_totalBytesRecebidos = this.totalBytesRecebidos;
		}
	}

	public class WALKSimulator:WALKHost
	{
		public WALKSimulator(string caminhoLayoutsRegras, int portaWALKHost, bool isSSL, string certificatename)
		{
			PortaWALKHost=portaWALKHost;
			IsSSL=isSSL;
			CertificateName=certificatename;
			// Builds the "name,argument" string that IniciaThreadComCliente splits on its comma.
			TipoBL="WALKSimulator,"+caminhoLayoutsRegras;
		}
	}
}
