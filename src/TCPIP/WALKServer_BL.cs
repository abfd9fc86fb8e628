/*
 * Serves one WALK terminal connection. TrataCliente sorts the terminal's last buffer through
 * AnalisaString, then forwards the request to the authorizer, rebuilds the PosXML application, or
 * only notes an acknowledgement. Reply text from CompilaRetornoAplicativo is split on the 0x17
 * character into frames, PreparaPacotes gives each frame a header, and SendFrameToClient sends one
 * frame per acknowledgement. This class never writes to a socket itself: data to send and close or
 * error notices leave only through WALKServerEvent. All per-connection state lives in the shared
 * Cliente object (_OldBuffer, _frames, _numframe, _lastAck and the byte counters).
 */
using System;
using System.Net.Sockets;
using BRIVONOR.POSXML;
using BRIVONOR.UTIL;

namespace BRIVONOR.TCPIP
{
	/// <summary>
	/// Class for programming communications on WALK.
	/// </summary>
	public class WALKServer_BL
	{
		/// <summary>
		/// Kinds of notice raised through WALKServerEvent: a message to send, a finished client, or
		/// a failed client.
		/// </summary>
		public enum EVENTOBL
		{
			SENDTOCLIENT = 0,
			CLOSECLIENT,
			ERRORCLIENT
		}

		/// <summary>
		/// Chooses the section CompilaRetornoAplicativo builds: the main application, an error
		/// screen filled from the authorizer reply, or a page named by that reply.
		/// </summary>
		public enum TIPORETORNO
		{
			PRINCIPAL = 0,
			MOSTRARERRO,
			PAGINA
		}

		#region Attributes
		protected log4net.ILog logger = log4net.LogManager.GetLogger("walkserver_bl");
		/// <summary>
		/// File paths are built by plain concatenation with this prefix, so it is expected to end
		/// with a directory separator.
		/// </summary>
		private string _caminhoAplicativos = "";
		private PosXML mycompiler = new PosXML();
		private CrcAndConversion cWrap = new CrcAndConversion();
		/// <summary>
		/// The same Cliente object the caller holds, so state written here is visible to the
		/// caller; TrataCliente and SendFrameToClient lock it.
		/// </summary>
		private Cliente mycliente;
		private string ipAutorizador = "";
		/// <summary>
		/// Largest number of compiled characters per frame, counted before PreparaPacotes adds its
		/// header.
		/// </summary>
		private int _sizeFrame;
		private int portaAutorizador;
		
		/// <summary>
		/// event declaration
		/// </summary>
		public event WALKServerEventHandler WALKServerEvent;
		/// <summary>
		/// Set by CompilaRetornoAplicativo on a compile error or a missing file and only ever set
		/// to true, so after the first failure every later request packet makes AnalisaString
		/// return 4.
		/// </summary>
		private bool compilerError;
		#endregion

		#region Construtor
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="_dir">Caminho da pasta dos aplicativos Posxml</param>
		/// <param name="szFrame">Tamanho do frame Walk</param>
		/// <param name="objCliente">Cliente para comunicacao</param>
		/// <param name="_ipAutorizador">Ip do autorizador</param>
		/// <param name="_portaAutorizador">Porta do autorizador</param>
		public WALKServer_BL(String _dir, int szFrame, ref Cliente objCliente, String _ipAutorizador, int _portaAutorizador)
		{
			_caminhoAplicativos = _dir;
			_sizeFrame = szFrame;
			mycliente = objCliente;
			ipAutorizador = _ipAutorizador;
			portaAutorizador = _portaAutorizador;
		}
		#endregion

		/// <summary>
		/// Update de WALKServerEvent handler
		/// </summary>
		/// <param name="e">WALKServerEventArgs event argument</param>
		protected virtual void OnUpdateChange(WALKServerEventArgs e)
		{
			// With no subscriber the notice is dropped, so nothing is sent and no close or error
			// is reported.
			if (WALKServerEvent!=null)
				WALKServerEvent(this, e);
		}


		/// <summary>
		/// Trata os pacotes decodificados e recodificados no formato WALK
		/// </summary>
		public void TrataCliente()
		{
			int tipoDados;
			string mystrResp="";
			string buffEnviado;

			// Holding the client lock keeps classification, frame building and sending of one
			// buffer in one piece; SendFrameToClient takes the same lock again, which is allowed
			// on the same thread.
			lock(mycliente)
			{
				tipoDados = 0; mystrResp = "";

				logger.Info(String.Format("Interpretando comando recebido. (SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
				String buffEnv="";
				// Result codes: 0 forward to the authorizer, 1 the terminal's application is out
				// of date, 2 acknowledgement, 3 empty, short or corrupt buffer, 4 compile error.
				tipoDados = this.AnalisaString(ref mycliente, ref buffEnv);

				if (mycliente._frames != null) { logger.DebugFormat("Comando interpretado: Cliente c/ frames, enviando. (SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos); } 
				
				// Frames are built only when none exist yet; while a frame set is pending,
				// incoming buffers only drive SendFrameToClient.
				if (mycliente._frames == null)
				{
					logger.DebugFormat("Comando interpretado: AnalisaString = {0} (SOCKET:{1} , NUM. POS:{2})",tipoDados,mycliente._SocketNumber,mycliente._numpos);

					switch (tipoDados)
					{
						case 0: //Tipo enviar dados pro autorizador
							buffEnviado = ComunicaAutorizador(ipAutorizador, portaAutorizador, buffEnv);
							// Takes the reply up to and including the first '>', e.g.
							// "<mostrarERRO> ..." gives "<mostrarERRO>"; with no '>' IndexOf is
							// -1, the result is empty and the default branch is used.
							string script = buffEnviado.Substring(0, buffEnviado.IndexOf(">")+1);
							switch (script)
							{
								case "<mostrarERRO>":
									mystrResp = CompilaRetornoAplicativo(mycliente._assinatura, mycliente._numpos, TIPORETORNO.MOSTRARERRO ,buffEnviado, true);
									break;

								default:
									mystrResp = CompilaRetornoAplicativo(mycliente._assinatura, mycliente._numpos, TIPORETORNO.PAGINA, buffEnviado, true);
									break;
							}
							// The split undoes the 0x17 separators CompilaRetornoAplicativo
							// inserted; a trailing separator leaves a last empty element that
							// PreparaPacotes leaves untouched and SendFrameToClient skips.
							mycliente._frames = mystrResp.Split((char)0x17);
							this.PreparaPacotes(ref mycliente);
							logger.Info(String.Format("Resposta Autorizador : {0} ... | Iniciando envio de pacotes...(SOCKET:{1} , NUM. POS:{2})",script,mycliente._SocketNumber,mycliente._numpos));
							break;

						case 1: //Atualiza aplicativo PosXML
							mystrResp = CompilaRetornoAplicativo(mycliente._assinatura, mycliente._numpos, TIPORETORNO.PRINCIPAL, "", true);
							mycliente._frames = mystrResp.Split((char)0x17);
							this.PreparaPacotes(ref mycliente);
							logger.Info(String.Format("Atualizando aplicativo 'PosXML'. | Iniciando envio de pacotes ...(SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
							break;

						// Only logs here; the acknowledgement takes effect through _lastAck, which
						// AnalisaString set and SendFrameToClient reads.
						case 2: //Trata confirmacao de pacote
							logger.Info(String.Format("Confirmando pacote {0} ...(SOCKET:{1} , NUM. POS:{2})",mycliente._lastAck,mycliente._SocketNumber,mycliente._numpos));
							break;

						case 3: //Erro de CRC de pacote
							logger.Info(String.Format("Dados corrompidos. Erro de CRC ...(SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
							break;
						
						// With compilerError set, the main section compiles to the error screen,
						// and that screen is what gets framed and sent.
						case 4:
							//Erro compilador! PosXML com Syntax errada
							mystrResp = CompilaRetornoAplicativo(mycliente._assinatura, mycliente._numpos, TIPORETORNO.PRINCIPAL, "", true);
							mycliente._frames = mystrResp.Split((char)0x17);
							this.PreparaPacotes(ref mycliente);
							logger.Info(String.Format("Erro no aplicativo 'PosXML'. | Iniciando envio de pacotes ...(SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
							break;
					}
				}

				// A type 3 buffer sends nothing and raises an error notice; for all other types,
				// any exception from SendFrameToClient becomes an ERRORCLIENT notice instead of
				// escaping.
				if (tipoDados == 3)
				{
					OnUpdateChange(new WALKServerEventArgs(mycliente._SocketNumber, "Erro CRC", EVENTOBL.ERRORCLIENT));
				}
				else
				{
					try{
						this.SendFrameToClient(mycliente);
					}
					catch{
						OnUpdateChange(new WALKServerEventArgs(mycliente._SocketNumber, "Erro na troca de pacotes com o terminal", EVENTOBL.ERRORCLIENT));
					}
				}
			}
		}

		/// <summary>
		/// Manuseio do mapeamento do protocolo WALK. Analise de Strings, tratamento de erros e decision tree dos frames recebidos.
		/// </summary>
		/// <param name="mycliente">Cliente do objeto do walkserver comunicando com o terminal</param>
		/// <param name="buff">Buffer de retorno do terminal (ACK)</param>
		/// <returns>Tipo do pacote (erro/configname/confirmacao/nao identificado)</returns>
		public int AnalisaString(ref Cliente mycliente, ref String buff)
		{
			String crc = "";
			String crcBuffNovo = "";
			String crcBuffCalc = "";

			// Bytes rx
			if (mycliente._OldBuffer == "")
				return 3;
			else
				mycliente._bytesRecebidos += mycliente._OldBuffer.Length;		

			// An empty buffer already returned 3, so index 0 exists; '>' starts a request from the
			// terminal, '[' an acknowledgement, anything else is treated as corrupt.
			switch (mycliente._OldBuffer[0])
			{

				// Pacote vindo do req aplic
				case '>':
					// -1 tells SendFrameToClient to confirm this request before sending the first
					// frame.
					mycliente._numframe = -1;
					//Salta as informacoes de cabecalho
					try {
						// The first 11 characters are header: characters 3 to 6 hold the hex check
						// compared below and characters 7 to 10 are echoed back by
						// SendFrameToClient; a buffer shorter than 11 makes Substring throw,
						// reported as 3.
						buff = mycliente._OldBuffer.Substring(11, mycliente._OldBuffer.Length-11);
					} catch { 
						// WALK incompleto
						return 3; 
					}
					//Calcula CRC
					crcBuffCalc = this.cWrap.WordToHex((ushort)this.cWrap.StringCrc(buff, buff.Length),true);
					//Verifica CRC do Buffer recebido
					if (crcBuffCalc != mycliente._OldBuffer.Substring(3, 4)) { return 3; }

					// Payload layout: terminal number before the first comma at index i, then a
					// 10-character signature at i+1, the 4-hex check of the application the
					// terminal holds at i+11, and a 4-character WALK version at i+15.
					mycliente._numpos = buff.Substring(0,buff.IndexOf(","));
					mycliente._assinatura  = buff.Substring(buff.IndexOf(",")+1, 10);
					crcBuffNovo = buff.Substring(buff.IndexOf(",")+11, 4);
					mycliente._versaoWALK = buff.Substring(buff.IndexOf(",")+15, 4);

					// Ler erros do terminal
					int beginErro = buff.IndexOf("<erro>") + 6;
					// Without the tags, beginErro is -1+6 = 5 and endErro is -1, so the test fails
					// and _erros keeps its previous value; "<erro></erro>" gives an empty string.
					int endErro = buff.IndexOf("</erro>");
					if (endErro >= beginErro)
						mycliente._erros = buff.Substring(beginErro, endErro - beginErro);

					//Compila POSXML para calcular CRC novamente
					crcBuffCalc = CompilaRetornoAplicativo(mycliente._assinatura, mycliente._numpos, TIPORETORNO.PRINCIPAL, "", false);
					// The check is taken over the compiled main section without the I/P prefix and
					// frame separators, plus the closing \x04, so it can be compared with the
					// value the terminal reports.
					crcBuffCalc = crcBuffCalc.Insert(crcBuffCalc.Length, "\x04"); // EOT vai dentro do CRC
					crc = this.cWrap.WordToHex((ushort)this.cWrap.StringCrc(crcBuffCalc, crcBuffCalc.Length),true);

					// A compile error wins over the check comparison, and since compilerError is
					// never cleared it may come from an earlier call.
					if (compilerError)
						return 4;

					// Matching values mean the terminal already runs the current application, so
					// the payload goes to the authorizer (0); otherwise the application is resent
					// (1).
					if (crcBuffNovo != crc) 
						return 1; 
					else
						return 0; 

				// Pacote de confirmacao
				case '[':
					// Everything after '[' is read as a hex word and stored as a decimal string,
					// which SendFrameToClient compares with _numframe.
					buff = mycliente._OldBuffer.Remove(0,1);
					mycliente._lastAck = this.cWrap.HexToWordDef(buff,true).ToString();
					return 2;

				default:
					return 3;
			}
		}

		/// <summary>
		/// Compila aplicativo posxml para enviar ao terminal
		/// </summary>
		/// <param name="assinatura">Nome do aplicativo posxml</param>
		/// <param name="numPos">Nome do terminal que faz a requisicao</param>
		/// <param name="secaoApp">Tipo de retorno requisitando o aplicativo - TIPORETORNO.[PRINCIPAL|MOSTRARERRO|PAGINA]</param>
		/// <param name="retReceptor">Pagina com a tag de retorno recebido do autorizador. Utilizada na paginaAplic e mostrarErro</param>
		/// <returns>Retorna o posxml compilado junto com bytes de controle</returns>
		public string CompilaRetornoAplicativo(string assinatura, string numPos, TIPORETORNO secaoApp, string retReceptor, bool InsereCharControle)
		{
			logger.Info("Iniciando compilacao");
			int mytamanho = 0;
			int contarango = 0;
			string posxmlApp = "";
			String posxmlDados = "";
			String nomePagina="";
			// The per-terminal file "<folder><assinatura>_<numPos>.xml" is tried first;
			// "<folder><assinatura>.xml" is the fallback.
			String caminhoArquivo = _caminhoAplicativos + assinatura +"_" + numPos + ".xml";
			String msgNFAppXMLTerm = "<pagina nome=\"erro\"><display linha=\"0\" coluna=\"0\" mensagem=\"PosXML: NO FILE\" /><display linha=\"1\" coluna=\"0\" mensagem=\"Tecle (OK)\" /><esperatecla /></pagina>";
			String msgNFTag = "<pagina nome=\"erro\"><display linha=\"0\" coluna=\"0\" mensagem=\"PosXML:PAGE N. FOUND\" /><display linha=\"1\" coluna=\"0\" mensagem=\"Tecle (OK)\" /><esperatecla /></pagina>";
			// Placeholders {0} and {1} take the XmlException line and position, {2} the page being
			// compiled.
			String msgErroPosXML = "<pagina nome=\"erro\"><display linha=\"0\" coluna=\"0\" mensagem=\"PosXML: L:{0} P:{1}\" /><display linha=\"1\" coluna=\"0\" mensagem=\"PAGE:{2}\" /><esperatecla /></pagina>";
			
			String msgErroAutorizadorComunic = "<pagina nome=\"erro\"><display linha=\"0\" coluna=\"0\" mensagem=\"PosXML: ERRO RET AUT\" /><display linha=\"1\" coluna=\"0\" mensagem=\"Tecle (OK)\" /><esperatecla /></pagina>"; //Erro nao recebido retorno autorizador!
			// Its [erro] and [data] markers match the erro= and data= fields that
			// ComunicaAutorizador puts into its fallback reply.
			String mostrarERRO = "<pagina nome=\"erro\"><display linha=\"0\" coluna=\"0\" mensagem=\"[erro]\" /><display linha=\"1\" coluna=\"0\" mensagem=\"[data]\" /><esperatecla /></pagina>";

			//Procura "secao" do PosXML principal que deve ser aberta.
			//primeira coisa que pega o nome da pagina principal
			if (retReceptor.IndexOf(">") > 0)
			{
				// The page name sits between the first character and the first '>', e.g.
				// "<pagina1> ..." gives "pagina1"; the > 0 test skips an empty reply and one
				// starting with '>'.
				nomePagina = retReceptor.Substring(1,retReceptor.IndexOf(">")-1);
			}
			//Teste se arquivo existe. Se não existir abre principal.
			if (!CaminhoDentroDaPasta(caminhoArquivo) || !System.IO.File.Exists(caminhoArquivo))
			{
				// Also used when the per-terminal name resolves outside the application folder.
				caminhoArquivo = _caminhoAplicativos + assinatura + ".xml";
			}

			//Verifica erros de syntax com o PosXML dos aplicativos.
			if (CaminhoDentroDaPasta(caminhoArquivo) && System.IO.File.Exists(caminhoArquivo))
			{
				try{
					mycompiler.Compile(mycompiler.OpenFileString(caminhoArquivo));
				}catch{
				}
				
				switch (secaoApp)
				{
					//Retorna PosXML principal
					case TIPORETORNO.PRINCIPAL:
						// isError picks the prefix in the finally block: "I" for the error screen,
						// "P" plus the signature for a good main section.
						bool isError = false;
						posxmlApp = mycompiler.OpenAplicativo(caminhoArquivo,"principal");
						// An empty result means the "principal" section was not found, so the
						// page-not-found screen is compiled instead.
						if (posxmlApp == "") { posxmlApp = msgNFTag; }
						try{
							//Monta final do posxml
							posxmlDados = mycompiler.Compile(posxmlApp);
						}catch(System.Xml.XmlException e)
						{ 
							posxmlDados = String.Format(msgErroPosXML, e.LineNumber, e.LinePosition,"principal");
							posxmlDados = mycompiler.Compile(posxmlDados);
							isError = true;
							compilerError = true;
						}finally{						
							if (isError)
							{
								if (InsereCharControle)
								{
									posxmlDados = posxmlDados.Insert(0,"I");
									posxmlDados = posxmlDados.Insert(posxmlDados.Length,"\x04");
								}
							}
							else
							{
								if (InsereCharControle)
								{
									posxmlDados = posxmlDados.Insert(0,"P"+assinatura);
									posxmlDados = posxmlDados.Insert(posxmlDados.Length,"\x04");
								}
							}
						}
						break;

					case TIPORETORNO.MOSTRARERRO:
						try{
							// Any failure merging the template with the reply falls back to the
							// authorizer-error screen; an empty merge gives the page-not-found
							// screen.
							posxmlDados = mycompiler.JuntaPosXmlPrintComComaDelimited(mostrarERRO, retReceptor);
							if (posxmlDados == "") { posxmlDados = msgNFTag; }
						}catch{ 
							posxmlDados = msgErroAutorizadorComunic; //Erro 
						}

						try{
							// Unlike PRINCIPAL, a compile error here shows the error screen but
							// leaves compilerError unset.
							posxmlDados = mycompiler.Compile(posxmlDados);
						}catch(System.Xml.XmlException e)
						{
							posxmlDados = String.Format(msgErroPosXML, e.LineNumber, e.LinePosition, "mostrarERRO");
							posxmlDados = mycompiler.Compile(posxmlDados);
						}
						if (InsereCharControle)
						{
							posxmlDados = posxmlDados.Insert(0, "I");
							posxmlDados = posxmlDados.Insert(posxmlDados.Length, "\x04");
						}
						break;

					case TIPORETORNO.PAGINA:
						try{
							// Uses the page named by the reply's first tag, taken from the same
							// file.
							posxmlDados = mycompiler.JuntaPosXmlPrintComComaDelimited(mycompiler.OpenAplicativo(caminhoArquivo, nomePagina), retReceptor);
							if (posxmlDados == "") { posxmlDados = msgNFTag; }
						}catch{ 
							posxmlDados = msgErroAutorizadorComunic; //Erro 
						}

						try{
							posxmlDados = mycompiler.Compile(posxmlDados);
						}catch(System.Xml.XmlException e){
							posxmlDados = String.Format(msgErroPosXML, e.LineNumber, e.LinePosition, nomePagina);
							posxmlDados = mycompiler.Compile(posxmlDados);
						}
						if (InsereCharControle)
						{
							posxmlDados = posxmlDados.Insert(0, "I");
							posxmlDados = posxmlDados.Insert(posxmlDados.Length, "\x04");
						}
						break;
				}
			}
			else
			{				
				// No usable file: the "NO FILE" screen is sent and compilerError is set, so the
				// next request returns 4.
				posxmlDados = mycompiler.Compile(msgNFAppXMLTerm);

				if (InsereCharControle)
				{
					posxmlDados = posxmlDados.Insert(0,"I");
					posxmlDados = posxmlDados.Insert(posxmlDados.Length, "\x04");
				}

				compilerError = true;
			}

			//Algoritmo para frameazidao.
			if (InsereCharControle)
			{
				// Puts a 0x17 after every _sizeFrame characters of the original text. With
				// _sizeFrame 100 and length 250: insert at 100, then at 200+1 = 201 (shifted by
				// the first separator), then 300 > 250 stops, giving frames of 100, 100 and 50.
				// Length 200 gives two frames and no trailing separator.
				mytamanho = posxmlDados.Length;
				if (mytamanho > _sizeFrame)
				{
					contarango = _sizeFrame;
					int iter = 1;
					do
					{
						if (contarango == _sizeFrame)
						{
							posxmlDados = posxmlDados.Insert(contarango, Convert.ToString((char)0x17) );
						}
						else
						{
							posxmlDados = posxmlDados.Insert(contarango + iter, Convert.ToString((char)0x17) );
							iter++;
						}
						contarango+=_sizeFrame;
					}while (mytamanho > contarango);
				}
				else
				{
					// Text that fits in one frame still gets a separator, so the split yields the
					// frame plus an empty element.
					posxmlDados = posxmlDados.Insert(posxmlDados.Length, Convert.ToString((char)0x17));
				}
			}
			logger.Info("Compilacao finalizada");
			return posxmlDados;
		}

		/// <summary>
		/// True only when the full path lies under the folder of _caminhoAplicativos, ignoring
		/// case. Appending "a" and taking the directory gives the folder itself, e.g. "/apps/"
		/// becomes "/apps"; "/apps/../x.xml" resolves to "/x.xml" and fails. Any path error returns
		/// false.
		/// </summary>
		private bool CaminhoDentroDaPasta(string caminho)
		{
			try
			{
				string pasta = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_caminhoAplicativos + "a"));
				string completo = System.IO.Path.GetFullPath(caminho);
				if (!pasta.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					pasta += System.IO.Path.DirectorySeparatorChar;
				return completo.StartsWith(pasta, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		///  Incluir inicialização de todos pacotes e do CRC de cada pacote
		/// </summary>
		/// <param name="mycliente">Referencia do cliente a qual sera realizada o processamento dos pacotes</param>
		public void PreparaPacotes(ref Cliente mycliente)
		{
			//Inicializa CRC de todos os pacotes
			ushort CRC = 0x0001;
			ushort iConta = 0;
			string tamanhoHex = "";
			string crcHex = "";

			// Each non-empty frame gets the header "<", 4-hex length of the raw frame, 4-hex
			// StringCrc value, 4-hex sequence number; the sequence starts at 1, so frames[n]
			// carries n+1.
			for (iConta = 0; iConta <= mycliente._frames.GetUpperBound(0); iConta++)
			{
				if (mycliente._frames[iConta] != "")
				{
					tamanhoHex = cWrap.WordToHex((ushort)mycliente._frames[iConta].Length, false);
					crcHex = cWrap.WordToHex((ushort)cWrap.StringCrc(mycliente._frames[iConta], mycliente._frames[iConta].Length), true);
					// Each insert goes at index 0, so inserting in reverse leaves "<" first and
					// the sequence number last.
					mycliente._frames[iConta] = mycliente._frames[iConta].Insert(0, cWrap.WordToHex(CRC, true));
					mycliente._frames[iConta] = mycliente._frames[iConta].Insert(0, crcHex);
					mycliente._frames[iConta] = mycliente._frames[iConta].Insert(0, tamanhoHex);
					mycliente._frames[iConta] = mycliente._frames[iConta].Insert(0, "<");
				}
				// The sequence also advances past empty elements, so it stays equal to index + 1.
				CRC++;
			}
		}

		/// <summary>
		/// Envia pacotes para o terminal
		/// </summary>
		/// <param name="mycliente">Referencia do cliente a qual sera realizada a troca de pacotes</param>
		public void SendFrameToClient(Cliente mycliente)
		{
			// Locks the field's object rather than the parameter; TrataCliente passes that same
			// object.
			lock(this.mycliente)
			{
				string msg="";
				String strconfcaixa="";
				bool isLoasding = false;

				//Envia confirmacao de pacote recebido do terminal!
				if (mycliente._frames != null && mycliente._numframe == -1)
				{
					// The confirmation is "]" plus header characters 7 to 10 of the terminal's
					// request; moving _numframe from -1 to 0 makes it happen once per request.
					strconfcaixa = mycliente._OldBuffer.Substring(7, 4);
					strconfcaixa = strconfcaixa.Insert(0, "]");
						
					this.EnviaResposta(mycliente._SocketNumber, strconfcaixa);
					logger.Info(String.Format("Enviando confirmacao dos dados enviados pelo terminal ...(SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
					mycliente._numframe = 0;
				}

				if (mycliente._frames != null && mycliente._numframe == 0)
				{
					msg = mycliente._frames[0];
					this.EnviaResposta(mycliente._SocketNumber, msg);
					logger.Info(String.Format("Enviando pacote 1. Esperando confirmacao ...(SOCKET:{0} , NUM. POS:{1})",mycliente._SocketNumber,mycliente._numpos));
					mycliente._numframe = 0;
				}

				if (mycliente._frames != null)
				{
					// An acknowledgement n confirms the frame with sequence n, which is
					// frames[n-1], and sends frames[n] next; an empty element is skipped by
					// advancing _numframe.
					if(mycliente._numframe == Convert.ToInt32(mycliente._lastAck) &&  mycliente._numframe <= mycliente._frames.GetUpperBound(0))
					{
						msg = mycliente._frames[mycliente._numframe];
						if (msg != "")	
						{
							this.EnviaResposta(mycliente._SocketNumber, msg);
							logger.Info(String.Format("Confirmando pacote {0}/{1} ...(SOCKET:{2} , NUM. POS:{3})",mycliente._lastAck,mycliente._frames.GetUpperBound(0)+1, mycliente._SocketNumber,mycliente._numpos));
							logger.Info(String.Format("Enviando pacote {0}. Esperando confirmacao ...(SOCKET:{1} , NUM. POS:{2})", mycliente._numframe+1, mycliente._SocketNumber,mycliente._numpos));
						}
						else
						{ 
							mycliente._numframe++;
						}
					}

					// Example with three frames (upper bound 2): acknowledgement 3 finds _numframe
					// 3, past the last frame, so only the final confirmation is logged.
					if (mycliente._numframe == Convert.ToInt32(mycliente._lastAck) && mycliente._numframe > mycliente._frames.GetUpperBound(0))
					{
						logger.Info(String.Format("Confirmando pacote {0}/{1} ...(SOCKET:{2} , NUM. POS:{3})",mycliente._lastAck, mycliente._frames.GetUpperBound(0)+1, mycliente._SocketNumber,mycliente._numpos));
					}
				}

				// The buffer is cleared after use, so a repeated call with no new data makes
				// AnalisaString return 3.
				mycliente._OldBuffer = "";
				// While frames remain, _numframe advances to the index that the next
				// acknowledgement must match; once it passes the last index the transfer is
				// finished.
				if (mycliente._frames.GetUpperBound(0) >= mycliente._numframe && !isLoasding)
				{	
					mycliente._numframe++;
				}
				else
				{
                    //Pacotes finalizados
					String mystrResp="";
					int TotalBytesProcessados = 0;

					// Counts characters in both directions; above 1024 they are shown in KB with
					// two decimals, e.g. 3072 gives "3.00 KB".
					TotalBytesProcessados = mycliente._bytesEnviados + mycliente._bytesRecebidos;
					// Exibe os bytes transferidos
					if (TotalBytesProcessados > 1024)
						mystrResp = String.Format("Transferido {0:0.00} KB.", TotalBytesProcessados/1024.0);
					else
						mystrResp = String.Format("Transferido {0} Bytes.",TotalBytesProcessados);

					logger.Warn(String.Format("Pacotes enviados : 100%. Transacao concluida. {0} (SOCKET:{1} , NUM. POS:{2})",mystrResp, mycliente._SocketNumber,mycliente._numpos));
					// The subscriber receives CLOSECLIENT once every frame has been passed.
					OnUpdateChange(new WALKServerEventArgs(mycliente._SocketNumber, "Finish completed client", EVENTOBL.CLOSECLIENT));
				}
			}
		}
		
		/// <summary>
		/// Envia resposta para mycliente
		/// </summary>
		/// <param name="SocketNumber">Numero do Socket para envio da reposta</param>
		/// <param name="msg">Resposta a ser enviada</param>
		public void EnviaResposta(int SocketNumber, string msg)
		{
			// The byte count goes to the mycliente field whatever SocketNumber is given; the event
			// subscriber does the actual sending.
			mycliente._bytesEnviados += msg.Length;
			OnUpdateChange(new WALKServerEventArgs(SocketNumber, msg, EVENTOBL.SENDTOCLIENT));
		}

		/// <summary>
		/// Retorno do aplicativo. Comunicacao com o autorizador.
		/// </summary>
		/// <param name="ip">IP do autorizador</param>
		/// <param name="porta">Porta de escuta do processamento padrao</param>
		/// <param name="buffer">Buffer de dados a ser enviado</param>
		public string ComunicaAutorizador(string ip, int porta, string buffer)
		{
			// Used as the erro= text of every fallback reply built here.
			string msgAutorizo = "Autoriz nao responde";
			string retBin="", ret;

			try
			{
				logger.Info(String.Format("Comunicando com autorizador : {0}:{1} .(SOCKET:{2} , NUM. POS:{3})",ip,porta, mycliente._SocketNumber, mycliente._numpos));
				logger.Info(String.Format("Buffer enviado para autorizador : {0} .(SOCKET:{1} , NUM. POS:{2})",buffer, mycliente._SocketNumber, mycliente._numpos));
			
				//Envia dados para o cliente TCP/IP montado pelo pacote.
				ClientTCPIP cliAut = new ClientTCPIP();
				// A new ClientTCPIP is created for each call; the returned text is the
				// authorizer's reply.
				retBin = cliAut.OpenSocketAndWaitBuffer(ip, porta, buffer);

				logger.Info(String.Format("Resposta do autorizador : {0} .(SOCKET:{1} , NUM. POS:{2})",retBin, mycliente._SocketNumber,mycliente._numpos));
				// A single-space reply counts as no answer and becomes a "<mostrarERRO>" reply,
				// which TrataCliente routes to the MOSTRARERRO screen; data= holds day/month/year
				// without zero padding and the short time.
				if (retBin == " ")
				{
					ret = String.Format("<mostrarERRO> \"erro={0}\",\"data={1}/{2}/{3} {4}\"", msgAutorizo, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.ToShortTimeString() );
				}
				else
				{ 
					ret = retBin; 
				}
			}
			catch (ArgumentNullException anexc)
			{
				// Every exception type builds the same fallback reply, so the caller gets a
				// "<mostrarERRO>" reply and the exception is not passed on.
				logger.Info(String.Format("ERRO comunicacao com autorizador : {0} .(SOCKET:{1} , NUM. POS:{2})",anexc.ToString(),mycliente._SocketNumber,mycliente._numpos));
				ret = String.Format("<mostrarERRO> \"erro={0}\",\"data={1}/{2}/{3} {4}\"", msgAutorizo, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.ToShortTimeString() );
			}
			catch (SocketException sexc)
			{
				logger.Info(String.Format("ERRO comunicacao com autorizador : {0} .(SOCKET:{1} , NUM. POS:{2})",sexc.ToString(),mycliente._SocketNumber,mycliente._numpos));
				ret = String.Format("<mostrarERRO> \"erro={0}\",\"data={1}/{2}/{3} {4}\"", msgAutorizo, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.ToShortTimeString() );
			}
			catch (Exception exc)
			{
				logger.Info(String.Format("ERRO comunicacao com autorizador : {0} .(SOCKET:{1} , NUM. POS:{2})",exc.ToString(),mycliente._SocketNumber,mycliente._numpos));
				ret = String.Format("<mostrarERRO> \"erro={0}\",\"data={1}/{2}/{3} {4}\"", msgAutorizo, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.ToShortTimeString() );
			}
			return ret;
		}
	}
}
