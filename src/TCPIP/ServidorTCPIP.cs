using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;

namespace BRIVONOR.TCPIP
{
	
	/// <summary>
	/// Listens on a TCP port and reports every connection, receive, send, close and error through
	/// EVENTO; subscribers must attach before Iniciar, because EVENTO is raised without a null
	/// check.
	/// </summary>
	public class ServidorTCPIP
	{
		//Delegate EventHandler
		public delegate void EventHandler(int SocketNumber, TIPO_EVENTO EventID, string Msg);

		//Evento SERVER_SOCKET
		public event EventHandler EVENTO;
		
		public enum TIPO_EVENTO
		{
			SOCKET_STARTED,//SocketNumber , Msg => IP (SOCKET:0)
			SOCKET_OPENED,//SocketNumber, Msg=> IP 
			SOCKET_RECEIVED,//SocketNumber , Msg => Buffer
			SOCKET_SENDED,//SocketNumber , Msg => Retorno
			SOCKET_ERROR,//SocketNumber, Msg=> Erro 
			SOCKET_CLOSED,//SocketNumber, Msg=> (OUTSERVER-INSERVER)
			SOCKET_STOPPED//SocketNumber, Msg=> Status (Parando Servidor, Cliente Fechado, )
		}
		
		private Hashtable sockets=Hashtable.Synchronized(new Hashtable());
		
		private Socket listener;
		private int port=0;
		private bool closed=false;
		public ManualResetEvent allDone = new ManualResetEvent(false);
		public static string data;
		
		/// <summary>
		/// Returns at once; the accept loop runs on a background thread, so it does not keep the
		/// process alive.
		/// </summary>
		public void Iniciar(int argPorta)
		{
			port=argPorta;
			listener=null;
			closed=false;
			
			Thread monitor = new Thread(StartListening);
            monitor.IsBackground=true;
            monitor.Start();
		}
		
		public void Parar()
		{
			try
			{
				Close_All();
				EVENTO(0, TIPO_EVENTO.SOCKET_STOPPED, "Clientes e porta fechados");
			}
			catch(Exception e)
			{
				EVENTO(0, TIPO_EVENTO.SOCKET_STOPPED, "Problema ao parar serviço: "+e.Message);
			}
		}
		
		
		/// <summary>
		/// Accept loop: each pass arms one BeginAccept and blocks on allDone until that accept's
		/// callback sets it, so only one accept is pending at a time.
		/// </summary>
		private void StartListening()
		{
			try
			{
				IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any,port);//Ip-Porta
				listener=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
				listener.Bind(localEndPoint);
				listener.Listen(5000);
				
				while(!closed)
				{
					// Reset before arming so a Set left from the previous accept cannot release
					// WaitOne early.
					allDone.Reset();
					EVENTO(0,TIPO_EVENTO.SOCKET_STARTED, "Esperando conexao na porta "+ port);
					listener.BeginAccept(new AsyncCallback(AcceptCallback),listener);
					
					allDone.WaitOne();
				}
			}
			catch(Exception ex)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR, ex.ToString());
			}
			
			// Reached on Close_All or on any exception, including a failed Bind when the port is
			// taken; after a failed Bind the listener already exists, so Close still has a socket
			// to release.
			listener.Close(0);
			listener=null;
		}	
		
		/// <summary>
		/// Sets allDone before EndAccept so the loop can arm the next accept while this connection
		/// is set up.
		/// </summary>
		public void AcceptCallback(IAsyncResult ar)
		{
			if(closed)
				return;
			
			allDone.Set();
			
			Socket listener = (Socket) ar.AsyncState;
			Socket handler = listener.EndAccept(ar);
			// The OS handle value is the socket number used as key in sockets and in every event;
			// a closed socket's handle can come back here, so entries leave sockets before their
			// sockets are closed.
			int s = handler.Handle.ToInt32();
			sockets.Add(s,handler);
			EVENTO(s,TIPO_EVENTO.SOCKET_OPENED, handler.RemoteEndPoint.Serialize().ToString());
		
			StateObject state = new StateObject();
			state.workSocket = handler;
			handler.BeginReceive( state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
		}
		
		/// <summary>
		/// Copies the keys first because Abort removes entries from the table being walked.
		/// </summary>
		public  void Close_All()
		{
			ArrayList List;
			lock (sockets.SyncRoot)
			{
				List = new ArrayList(sockets.Keys);
				foreach (int sIndex in List)
				{
					Abort(sIndex);
				}
				
				// Set after the aborts and before waking the loop, so the woken loop sees closed
				// and exits instead of accepting again.
				closed = true; //para parar o processo de ReadCallback e AcceptCallback
			}
			allDone.Set();//Libera o processo que fica na espera de nova conexão	
		}
		
		public void Abort(int SocketNumber)
		{
			Socket s = (Socket)sockets[SocketNumber];
			if (s != null)
			{
				// A connection the peer has already dropped may fail here; it is closed and
				// removed all the same.
				try
				{
					s.Shutdown(SocketShutdown.Both);
					s.Disconnect(true);
				}
				catch (SocketException) {}
				sockets.Remove(SocketNumber);
				s.Close();
				s = null;
			}
		}
		
		private void SocketClosed(Socket handler)
		{	
			try
			{	
				// The handle is -1 once the socket has been closed, so an already closed socket is
				// skipped without a second CLOSED event.
				int SocketIndex=handler.Handle.ToInt32();
				if(SocketIndex==-1)return;
				
				sockets.Remove(SocketIndex);
				
				try
				{
					handler.Shutdown(SocketShutdown.Both);
					handler.Disconnect(true);
				}
				catch (SocketException) {}
				
				EVENTO(SocketIndex, TIPO_EVENTO.SOCKET_CLOSED, "");
				// Closed after the event, so its number cannot go to a new connection first.
				handler.Close();
				handler=null;
			}catch{}
		}
		
		/// <summary>
		/// Each chunk, up to 1024 bytes, is raised as one whole message; no framing is done, so a
		/// message split by TCP arrives as several RECEIVED events.
		/// </summary>
		public void ReadCallback(IAsyncResult ar)
		{
			try
			{
				if(closed)
					return;
				
				String content = String.Empty;
				
				StateObject state = (StateObject) ar.AsyncState;
				Socket handler = state.workSocket;
				int SocketIndex=handler.Handle.ToInt32();
				
				if(!handler.Connected)
				{
					sockets.Remove(SocketIndex);
					return;
				}
				
				int bytesRead = 0;
				
				bytesRead = handler.EndReceive(ar);
				
				// Zero bytes means the peer closed its side.
				if (bytesRead <= 0)
				{
					//remove o cliente do vetor clientes.
					SocketClosed(handler);
				}
				else
				{
					state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
					content=state.sb.ToString();
					// The builder is emptied after each read, so nothing carries over between
					// chunks.
					state.sb.Length=0;
					
					EVENTO(SocketIndex, TIPO_EVENTO.SOCKET_RECEIVED, content);
					handler.BeginReceive(state.buffer,0,StateObject.BufferSize , 0, new AsyncCallback(ReadCallback), state);
				}
			}catch{SocketClosed(((StateObject) ar.AsyncState).workSocket);}
		}

		public void Send(int SocketNumber, string Msg)
		{
			Socket s = (Socket)sockets[SocketNumber];
			if (s!=null)
				Send(s, Msg);
		}
		
		private void Send(Socket handler, String data)
		{
			if(closed)
				return;
			
			byte[] byteData = Encoding.ASCII.GetBytes(data);

			handler.BeginSend(byteData, 0, byteData.Length, 0,new AsyncCallback(SendCallback), handler);
		}
		
		/// <summary>
		/// Sends and errors are reported with socket number 0, not the client's number.
		/// </summary>
		private void SendCallback(IAsyncResult ar)
		{
			if(closed)
				return;
			
			try
			{
				Socket handler = (Socket) ar.AsyncState;
				
				
				if(handler==null & ar==null)
				{
					EVENTO(0, TIPO_EVENTO.SOCKET_ERROR, "Socket Fechado apos envio");
					return;
				}
				int bytesSent = 0;
				
				bytesSent = 	handler.EndSend(ar);
					
				String Msg = "Sent " + bytesSent + " bytes to client.";
				EVENTO(0, TIPO_EVENTO.SOCKET_SENDED, Msg);
			}
			catch (Exception e)
			{
				EVENTO(0, TIPO_EVENTO.SOCKET_ERROR, e.ToString());
			}
		}
		
		
		
	}
}
