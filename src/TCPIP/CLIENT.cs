using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRIVONOR.TCPIP  
{
    //delegados da classe Client
	public delegate void WALKServerEventHandler(object sender, WALKServerEventArgs e);

    /// <summary>
    /// classe utilitaria para conex„o tcp/ip client socket
    /// </summary>
    public class ClientTCPIP 
    {
        private const int sendLength = 4096;
        private const int recvLength = 65536;

        /// <summary>
        /// Connects to the first address the name resolves to, sends once, and returns the byte
        /// count that Send reports.
        /// </summary>
        public int OpenSocketAndSendBuffer(string ip, int porta, string buffer, bool withHeader)
        {
            IPHostEntry he = Dns.GetHostEntry(ip);
            IPAddress ipAddr = he.AddressList[0];
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, porta);

            Socket sock = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(ipEndPoint);

            byte[] bytesToSend = null;
            byte[] bTmp;
            if (!withHeader)
            {
                bytesToSend = Encoding.ASCII.GetBytes(buffer);
            }
            else
            {
                // With a header, the two placeholder characters are overwritten by the two low
                // bytes of the length in machine byte order. A length above 65535 keeps only those
                // two bytes.
                bTmp = BitConverter.GetBytes(buffer.Length);
                bytesToSend = Encoding.ASCII.GetBytes("00" + buffer);
                bytesToSend[0] = bTmp[0];
                bytesToSend[1] = bTmp[1];
            }

            int i = sock.Send(bytesToSend);
            sock.Close();
            return i;
        }

        public string OpenSocketAndWaitBuffer(string ip, int porta, string buffer)
        {
            int i = 0;
            return OpenSocketAndWaitBuffer(ip, porta, buffer, 0, ref i);
        }

        /// <summary>
        /// The timeout is in milliseconds, and zero keeps the socket default. On timeout, iRet
        /// becomes -1 and an empty string is returned; a peer that closes without replying also
        /// gives an empty string. Any other socket error is rethrown.
        /// </summary>
        public string OpenSocketAndWaitBuffer(string ip, int porta, string buffer, int timeout, ref int iRet)
        {
            //inicializações
            iRet = 0;
            string s = "";
            byte[] bytesReceived = new byte[recvLength];

            //abertura do socket, conexão, envio do comando inicial
            IPHostEntry he = Dns.GetHostEntry(ip);
            IPAddress ipAddr = he.AddressList[0];
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, porta);
            Socket sock = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(ipEndPoint);
            byte[] bytesToSend = Encoding.ASCII.GetBytes(buffer);
            sock.Send(bytesToSend);

            //verifica timeout e recebe buffers
            int nBytes = 0;
            if (timeout > 0) sock.ReceiveTimeout = timeout;
            // Only the first successful Receive is returned, up to recvLength bytes. Later data on
            // the connection is not read.
            while (nBytes <= 0)
            {
                try
                {
                    // Receive returns zero when the peer has closed the connection, which ends
                    // the wait with an empty reply.
                    nBytes = sock.Receive(bytesReceived);
                    if (nBytes == 0) break;
                }
                catch (SocketException SkEx)
                {
                    if (SkEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        iRet = -1;
                        break;
                    }
                    else
                        throw;
                }

                System.Threading.Thread.Sleep(10);
            }
            sock.Close();
            s = Encoding.ASCII.GetString(bytesReceived, 0, nBytes);
            return s;
        }

        /// <summary>
        /// Sends with the same two-byte length header as OpenSocketAndSendBuffer and expects the
        /// reply to start with a two-byte header.
        /// </summary>
        public string OpenSocketAndWaitBufferWithHeader(string ip, int porta, string buffer, int timeout, ref int iRet)
        {
            //inicializações
            iRet = 0;
            string s = "";
            byte[] bytesReceived = new byte[recvLength];

            //abertura do socket, conexão, envio do comando inicial
            IPHostEntry he = Dns.GetHostEntry(ip);
            IPAddress ipAddr = he.AddressList[0];
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, porta);

            Socket sock = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(ipEndPoint);

            byte[] bTmp = BitConverter.GetBytes(buffer.Length);
            byte[] bytesToSend = Encoding.ASCII.GetBytes("00" + buffer);
            bytesToSend[0] = bTmp[0];
            bytesToSend[1] = bTmp[1];

            sock.Send(bytesToSend);

            //verifica timeout e recebe buffers
            int nBytes = 0;
            if (timeout > 0) sock.ReceiveTimeout = timeout;
            while (nBytes <= 0)
            {
                try
                {
                    nBytes = sock.Receive(bytesReceived);
                    if (nBytes == 0) break;
                }
                catch (SocketException SkEx)
                {
                    if (SkEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        iRet = -1;
                        break;
                    }
                    else
                        throw;
                }

                System.Threading.Thread.Sleep(10);
            }
            sock.Close();
            s = Encoding.ASCII.GetString(bytesReceived, 0, nBytes);
            // Drops the reply's two header bytes; an empty reply, after a timeout or a close, stays
            // empty. A reply of one byte makes Remove throw.
            if (s != "") s = s.Remove(0, 2);
            return s;
        }
    }
}
