/*
 * Handles one received buffer on a worker thread. TrataCliente locks the client record, adds the
 * buffer length to its received bytes and calls the subclass's LogicaEspecifica, which answers
 * with EnviaResposta and ends with FechaCliente. Both of those raise WALKServerEvent with the
 * record's socket number for the host to act on.
 */
using BRIVONOR.UTIL;
using log4net;
 
namespace BRIVONOR.TCPIP
{
	public abstract class WALKHostBL
	{
		protected ILog logger= LogManager.GetLogger("walkhostbl");
		private WALKServerEventHandler _walkServerEvent;
		
		private ClienteWALKHost Cliente;
		public abstract void LogicaEspecifica();

		//Evento p/ GUI
		public event WALKServerEventHandler WALKServerEvent
		{
			add
			{
				_walkServerEvent += value; 
			}
			remove
			{
				_walkServerEvent -= value; 
			}
		}

		protected virtual void OnUpdateChange(WALKServerEventArgs e)
		{	
			if(_walkServerEvent!=null)
				_walkServerEvent(this,e);
		}
		

		public virtual ClienteWALKHost ClienteWALKHost
		{
			get{return Cliente;}
			set{Cliente=value;}
		}

		public void TrataCliente()
		{
			// Every buffer from a socket gets its own thread and logic object, but they share one
			// record, so this lock runs them one after another.
			lock(ClienteWALKHost)
			{
				this.ClienteWALKHost._bytesRecebidos += this.ClienteWALKHost._OldBuffer.Length;
				LogicaEspecifica();
			}
		}
		

		protected void EnviaResposta(string msg)
		{
			Cliente._bytesEnviados+=msg.Length;
			OnUpdateChange(new WALKServerEventArgs(Cliente._SocketNumber, msg, WALKServer_BL.EVENTOBL.SENDTOCLIENT));
			logger.Debug("Retorno : " + msg + " (SOCKET:" + this.ClienteWALKHost._SocketNumber.ToString() + ")");
			
		}

		protected void FechaCliente(bool isTransactionComplete)
		{
			if (isTransactionComplete)
				OnUpdateChange(new WALKServerEventArgs(Cliente._SocketNumber, "Finish completed client", WALKServer_BL.EVENTOBL.CLOSECLIENT));
			else
				OnUpdateChange(new WALKServerEventArgs(Cliente._SocketNumber, "Erro Comunicacao", WALKServer_BL.EVENTOBL.ERRORCLIENT));
		}
	}
}
