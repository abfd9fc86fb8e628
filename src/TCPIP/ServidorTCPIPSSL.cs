/*
 * Runs a TLS server on a TCP port and reports all activity through EVENTO, which must have a
 * subscriber before Iniciar because every path raises it directly. Iniciar starts a background
 * thread that accepts one connection at a time, waiting on allDone until each BeginAccept
 * completes. AcceptCallback wraps the socket in an SslStream, registers both objects in sockets
 * and sslstreams under the socket handle, and starts the server handshake with a certificate from
 * the machine store. After the handshake, ReadCallback keeps one 1024-byte read pending per
 * connection and raises SOCKET_RECEIVED for each chunk. Send serialises writes through one queue
 * shared by all connections, and Close_All or Parar aborts every socket and ends the accept loop
 * through the closed flag.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections;
using System.Text;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace BRIVONOR.TCPIP
{
	public class ServidorTCPIPSSL
	{
		public enum TIPO_EVENTO 
		{
			SOCKET_STARTED, 
			SOCKET_OPENED, 
			SOCKET_RECEIVED, 
			SOCKET_SENDED, 
			SOCKET_ERROR, 
			SOCKET_CLOSED,
            SOCKET_SSLOK,
			SOCKET_STOPPED
		} ;

		/// <summary>
		/// SocketNumber is the handle used as the key in sockets and sslstreams, or 0 for events
		/// not tied to one connection.
		/// </summary>
		public delegate void EventHandler(int SocketNumber, TIPO_EVENTO EventID, string Msg);
		public event EventHandler EVENTO;

		/// <summary>
		/// Both tables use the same int handle as key and are added to and removed from together.
		/// The Synchronized wrappers serialise single calls made from callbacks on pool threads.
		/// </summary>
		private Hashtable sockets = Hashtable.Synchronized(new Hashtable());
		private Hashtable sslstreams = Hashtable.Synchronized(new Hashtable());
		private Socket listener;
		private int port;
		private bool closed;
        public static String data;
        private string _certificateName = "";
        /// <summary>
        /// Reset before each BeginAccept and set by AcceptCallback or Close_All, so the accept loop
        /// waits for exactly one connection or a stop.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// m_PendingSend is true while a BeginWrite is in flight. Later sends queue their bytes and
        /// stream as two consecutive entries in m_SendQueue, and both fields are guarded by locking
        /// m_SendQueue.
        /// </summary>
        private bool m_PendingSend = false;
        private Queue m_SendQueue = new Queue();
        /// <summary>
        /// Static, so all instances share the last certificate loaded; it is reloaded for every
        /// accepted connection.
        /// </summary>
        private static X509Certificate serverCertificate = null;

		/// <summary>
		/// Returns at once because the port is bound on the new thread, so a bind failure arrives
		/// as SOCKET_ERROR rather than as an exception here.
		/// </summary>
		public void Iniciar(int argPorta, string certificateName) 
		{
			port = argPorta;
			listener = null;
			closed = false;
            _certificateName = certificateName;
			Thread thread = new Thread(new ThreadStart(this.StartListening));
			thread.IsBackground = true;
			thread.Start();
		}
		/// <summary>
		/// Close_All sets closed and wakes the accept loop, which then closes the listener. The
		/// stop event is raised either way, carrying the error text if closing threw.
		/// </summary>
		public void Parar()
		{
			try
			{
			Close_All() ;
			EVENTO(0,TIPO_EVENTO.SOCKET_STOPPED,"Clientes e porta fechados");
			}
			catch ( Exception e )
			{
			EVENTO(0,TIPO_EVENTO.SOCKET_STOPPED,"Problema ao parar serviço: " + e.Message ) ;
			}
		}
		private void StartListening()
		{
			try
			{
				IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
				listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				listener.Bind(localEndPoint);
				// Allows up to 5000 pending connections, though the operating system may cap the
				// backlog lower.
				listener.Listen(5000);
				// closed is re-checked only after allDone is signalled, that is after a connection
				// arrives or Close_All runs.
				while(!closed)
				{
					allDone.Reset();
					EVENTO(0,TIPO_EVENTO.SOCKET_STARTED,"Esperando conexao na porta " + port.ToString());
					listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
					allDone.WaitOne();
				}
			}
			catch(Exception e)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,e.ToString());
			}
			listener.Close(0);
			listener=null;
		}
		
		/// <summary>
		/// Opens LocalMachine My read-only and takes the first certificate whose subject name
		/// contains _certificateName and that passes validation. With no match, cc[0] throws, and
		/// AcceptCallback reports this as SSL ERRO.
		/// </summary>
		private X509Certificate getServerCert()
		{
            //Abrimos o certificado a partir do store da máquina
			X509Store store = new X509Store(StoreName.My,StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
		
            X509CertificateCollection cc = store.Certificates.Find(X509FindType.FindBySubjectName, _certificateName, true);
            X509Certificate certificate = cc[0];
			return certificate;
		}

		public void AcceptCallback(IAsyncResult ar)
		{
			// Once Close_All has set closed, a late accept callback does nothing.
			if (closed)
			{
				return;
			}

			// Signal the main thread to continue.
			allDone.Set();

			// Get the socket that handles the client request.
			Socket listener = (Socket) ar.AsyncState;
			Socket handler = listener.EndAccept(ar);

			// Create the SslStream using the client's network stream.
			SslStream sslStream = new SslStream( new NetworkStream(handler) );
            
			// The handle doubles as the connection id. Hashtable.Add throws if the same handle is
			// still registered, so entries must be removed whenever a connection ends.
			int thishandle = handler.Handle.ToInt32();
			sockets.Add(thishandle, handler);
			sslstreams.Add(thishandle,sslStream);
			EVENTO(thishandle,TIPO_EVENTO.SOCKET_OPENED,handler.RemoteEndPoint.Serialize().ToString());

			// Create the state object.
			StateObjectSSL state = new StateObjectSSL();
			state.workSocket = handler;
			state.workSSLStream = sslStream;

			// Authenticate the server but don't require the client to authenticate.
			try
			{
				serverCertificate = getServerCert();
				// No client certificate is requested and revocation is not checked. state carries
				// the socket and stream on to AuthenticateAsServerCallback.
				state.workSSLStream.BeginAuthenticateAsServer( serverCertificate, false,System.Security.Authentication.SslProtocols.None , false, new AsyncCallback(AuthenticateAsServerCallback), state);
			} catch (Exception e) {
				// After this failure the connection stays in both tables until Abort or Close_All
				// removes it.
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,"SSL ERRO:" + e.ToString() );
			}
		}

		public void AuthenticateAsServerCallback(IAsyncResult ar)
		{
			StateObjectSSL state = (StateObjectSSL) ar.AsyncState;
			// Get the socket from the state object.
			Socket handler = state.workSocket;
			SslStream sslStream = state.workSSLStream;

			try
			{
				// Read data from the client. This is an asynchronous operation.
				sslStream.EndAuthenticateAsServer(ar);
				DisplayInfoSSL( sslStream );
				DisplayCertificateInformation( sslStream );
				// Reading starts only after the handshake has completed, and each read fills at
				// most 1024 bytes of state.buffer.
				sslStream.BeginRead( state.buffer, 0, 1024, new AsyncCallback(ReadCallback), state);
			}
			catch (Exception e)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,"SSL ERRO:" + e.ToString() );
				SocketClosed(handler);
			}
		}

		public void ReadCallback(IAsyncResult ar)
		{
			try
			{
				if (closed)
				{
					return;
				}
				// Retrieve the state object and the handler socket
				// from the asynchronous state object.
				String content = String.Empty;
				StateObjectSSL state = (StateObjectSSL) ar.AsyncState;
				Socket handler = state.workSocket;
				SslStream sslStream = state.workSSLStream;

				// Verify that the client is still there
				int thishandle = handler.Handle.ToInt32();
				// A disconnected socket is only dropped from the tables here, without
				// SOCKET_CLOSED being raised.
				if (!handler.Connected)
				{
					sockets.Remove(thishandle);
					sslstreams.Remove(thishandle);
					return;
				}
				int bytesRead  = 0;

				// Read data from the client socket. 
				bytesRead = sslStream.EndRead(ar);

				// EndRead returning 0 means the peer closed the stream.
				if (bytesRead <= 0) // close 
				{
					SocketClosed(handler);
				}
				else
				{
					// There  might be more data, so store the data received so far.
					// Create a string and add to that
					try
					{
						// Each chunk is decoded as ASCII and raised on its own, and sb is cleared
						// right away. A message split across reads therefore reaches subscribers
						// in pieces, and they must reassemble it.
						state.sb.Append( Encoding.ASCII.GetString(state.buffer, 0, bytesRead ) );
						content = state.sb.ToString();
						state.sb.Length = 0;
						EVENTO(thishandle,TIPO_EVENTO.SOCKET_RECEIVED,content);
						// Get the rest of the data.
						sslStream.BeginRead( state.buffer, 0, 1024, new AsyncCallback(ReadCallback), state);
					}
					catch {}
				}
			}
			catch { SocketClosed(((StateObjectSSL) ar.AsyncState).workSocket); }
		}

		/// <summary>
		/// Takes the sockets lock, then the sslstreams lock. The Remove calls inside Abort re-enter
		/// the same locks on this thread, which Monitor allows. closed is set while both locks are
		/// held, and allDone is then set so the accept loop can exit and close the listener.
		/// </summary>
		public void Close_All() // close all sockets
		{
			lock(sockets.SyncRoot)
			{
				lock(sslstreams.SyncRoot)
				{
					// collect keys into separate arraylist to remove later
					ArrayList tokill = new ArrayList(sockets.Keys);
					foreach(int key in tokill)
					{
						Abort(key);
					}
					closed=true;
				}
			}
			allDone.Set();
		}
		/// <summary>
		/// Unknown numbers are ignored. Unlike SocketClosed, this method raises no SOCKET_CLOSED
		/// event.
		/// </summary>
		public void Abort(int SocketNumber) // shutdown and close the socket of the connection with SocketNumber
		{
			Socket cl = (Socket) sockets[SocketNumber];
			if (cl != null)
			{
				// A connection the peer has already dropped may fail here; it is closed and
				// removed all the same.
				try
				{
					cl.Shutdown(SocketShutdown.Both);
					cl.Disconnect(true);
				}
				catch (SocketException) {}
				sockets.Remove(SocketNumber);
				sslstreams.Remove(SocketNumber);
				cl.Close();
				cl=null;
			}
		}
		/// <summary>
		/// Called after read and handshake failures. Any exception, including one from a socket
		/// that is already disposed, is swallowed.
		/// </summary>
		private void SocketClosed(Socket handler) // remove socket from list, shut down and close socket
		{
			try
			{
				int thishandle = handler.Handle.ToInt32();
				//bad handle - probably already removed
				if (thishandle == -1)
				{ 
					return;
				}
				sockets.Remove(thishandle);
				sslstreams.Remove(thishandle);
				try
				{
					handler.Shutdown(SocketShutdown.Both);
					handler.Disconnect(true);
				}
				catch (SocketException) {}
				EVENTO(thishandle,TIPO_EVENTO.SOCKET_CLOSED,"");
				// Closed after the event, so its number cannot go to a new connection first.
				handler.Close();
				handler=null;
			}
			catch {}
		}
		public void Send(int SocketNumber, string Msg)
		{
			// A number that is unknown or already removed is ignored without any event.
			SslStream handlerSSL = (SslStream) sslstreams[SocketNumber];
			if (handlerSSL != null)
			{
				Send(handlerSSL, Msg);
			}
		}
		private void Send(SslStream handlerSSL, string data) 
		{ 
			if (closed)
			{
				return;
			}

			// Convert the string data to byte data using ASCII encoding.
			byte[] byteData = Encoding.ASCII.GetBytes(data);
			
            // The lock makes the m_PendingSend check and the enqueue or BeginWrite a single step,
            // so at most one write is in flight across all connections.
            lock (m_SendQueue)
            {
                if (m_PendingSend)
                {
                    // Bytes go in first and the stream second; SendCallback dequeues them as a
                    // pair in the same order.
                    m_SendQueue.Enqueue(byteData);
                    m_SendQueue.Enqueue(handlerSSL);
                    return;
                }
                else
                {
                    m_PendingSend = true;
                    handlerSSL.BeginWrite(byteData, 0, byteData.Length, new AsyncCallback(SendCallback), handlerSSL);
                }
            }
		}

		/// <summary>
		/// Ends the finished write, then starts the next queued pair or clears m_PendingSend. When
		/// closed is set, it returns before touching the queue.
		/// </summary>
		private void SendCallback(IAsyncResult ar)
		{
			if (closed)
			{
				return;
			}
			SslStream handlerSSL=null;
			try
			{
				handlerSSL = (SslStream) ar.AsyncState;
				if (handlerSSL == null && ar == null)
				{
					EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,"Socket Fechado apos envio");
					return;
				}
				handlerSSL.EndWrite(ar);
				string outMsg = "Sent ? bytes to client.";
				EVENTO(0,TIPO_EVENTO.SOCKET_SENDED,outMsg);
			}
			catch (Exception ex)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,ex.ToString());
			}
			// more things to send
			try
			{
				// A failed write is reported above but does not stop the queue from draining.
				lock (m_SendQueue)
				{
					if (m_SendQueue.Count > 0)
					{
						byte[] nextByteData = (byte[])m_SendQueue.Dequeue();
						handlerSSL = (SslStream)m_SendQueue.Dequeue();
						handlerSSL.BeginWrite(nextByteData, 0, nextByteData.Length, new AsyncCallback(SendCallback), handlerSSL);	
					}
					else
					{
						m_PendingSend = false;
					}
				}
			}
			catch (Exception ex)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_ERROR,ex.ToString());
			}
		}

		/// <summary>
		/// Raises one SOCKET_SSLOK event per negotiated property, all numbered 0, so they cannot be
		/// matched to a connection by number.
		/// </summary>
		void DisplayInfoSSL( SslStream stream)
		{
            EVENTO(0, TIPO_EVENTO.SOCKET_SSLOK, String.Format("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength));
            EVENTO(0, TIPO_EVENTO.SOCKET_SSLOK, String.Format("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength));
            EVENTO(0, TIPO_EVENTO.SOCKET_SSLOK, String.Format("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength));
            EVENTO(0, TIPO_EVENTO.SOCKET_SSLOK, String.Format("Protocol: {0}", stream.SslProtocol));
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer ));
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("IsSigned: {0}", stream.IsSigned ));
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Is Encrypted: {0}", stream.IsEncrypted ));
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Can read: {0}, write {1}", stream.CanRead ,stream.CanWrite ));
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Can timeout: {0}", stream.CanTimeout ));
		}

		/// <summary>
		/// Client certificates are not requested in AcceptCallback, so the remote branch is
		/// expected to report a null certificate.
		/// </summary>
		void DisplayCertificateInformation( SslStream stream )
		{
			EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus ));

			X509Certificate localCertificate = stream.LocalCertificate;
			if (stream.LocalCertificate != null)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Local cert was issued to {0} and is valid from {1} until {2}.",
					localCertificate.Subject,
					localCertificate.GetEffectiveDateString(),
					localCertificate.GetExpirationDateString()));
			}
			else
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,"Local certificate is null.");
			}
			// Display the properties of the client's certificate.
			X509Certificate remoteCertificate = stream.RemoteCertificate;
			if (stream.RemoteCertificate != null)
			{
				EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,String.Format("Remote cert was issued to {0} and is valid from {1} until {2}.",
					remoteCertificate.Subject,
					remoteCertificate.GetEffectiveDateString(),
					remoteCertificate.GetExpirationDateString()));
				}
				else
				{
					EVENTO(0,TIPO_EVENTO.SOCKET_SSLOK,"Remote certificate is null.");
			}
			}

		} // end of class Servidor
} // end of namespace
