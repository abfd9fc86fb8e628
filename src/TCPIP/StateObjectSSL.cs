/*
 * Holds one connection's per-read state: its socket or SSL stream, a fixed 1024-byte receive
 * buffer, and a StringBuilder that accumulates received text.
 */
using System.Net.Sockets;
using System.Text;
using System.Net.Security;

namespace BRIVONOR.TCPIP
{
	/// <summary>
	/// State object for reading client data asynchronously.  
	/// </summary>
	public class StateObjectSSL
	{
		public const int BufferSize = 1024; 
		public Socket workSocket = null; 
		public SslStream workSSLStream = null; 
		public byte[] buffer = new byte[BufferSize]; 
		public StringBuilder sb = new StringBuilder(); 
	}
}
