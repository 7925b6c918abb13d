using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SocketTransfer
{
	/// <summary>
	/// Client side of the transfer protocol: comma-separated "C,&lt;code&gt;,..." control messages
	/// plus "B" file headers, all UTF-8 over one TCP socket.
	/// </summary>
	public class SocketClient
	{
		private IPEndPoint ipEndPoint;
		private Socket mainSocket;
		private IPAddress serverIPAddress;

		public event ServerReadyHandler ServerReady;
		public event SendSegmentFileFinishHandler SendSegmentFileFinish;
		public event SendFileFinishHandler SendFileFinish;
		public event ServerCloseHandler ServerClose;
		public event ReceiveServerNotifyHandler ReceiveServerNotify;

		public string ServerIP { get; set; }
		public string LocalIP { get; set; }
		public int ServerPort { get; set; }
		public bool IsReady { get; set; }

		public string NewVersion { get; set; }

		public SocketClient(string serverIP, int serverPort, string localIP)
		{
			try
			{
				// Only the server address is validated; LocalIP is sent as-is in every control
				// message.
				if (!IPAddress.TryParse(serverIP, out serverIPAddress))
				{
					throw new Exception("Server IP Address 格式不正確");
				}
				ServerIP = serverIP;
				ServerPort = serverPort;
				LocalIP = localIP;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
		}

		public void Connect()
		{
			try
			{
				mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				// Set before Connect so it applies to the socket's binding.
				mainSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

				ipEndPoint = new IPEndPoint(serverIPAddress, ServerPort);

				if (!mainSocket.Connected)
				{
					mainSocket.Connect(ipEndPoint);
				}

				if (mainSocket.Connected)
				{
					// Announce message; the receive loop starts only after it is sent, so the
					// server's ready reply is not missed.
					string message = $"C,2,{LocalIP}";
					Byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);
					mainSocket.Send(byData);

					WaitForData(mainSocket);
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message, e);
			}
		}

		public void WaitForData(System.Net.Sockets.Socket soc)
		{
			try
			{
				if (soc == null || !soc.Connected)
				{
					return;
				}

				// Messages carry no end mark, so one read may hold several: each starts at "C," and
				// its code. A message longer than the buffer, or split by the network, is still cut.
				byte[] buffer = new byte[8192];
				soc.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, (ar) =>
				{
					int receiveCount = 0;

					try
					{
						// On failure receiveCount stays 0, read as the server having gone.
						receiveCount = soc.EndReceive(ar);
					}
					catch
					{
					}

					if (receiveCount == 0)
					{
						// The server dropped the connection: the socket is closed, the client is no
						// longer ready and no read is re-armed.
						IsReady = false;
						soc.Close();
						return;
					}

					foreach (string message in Regex.Split(Encoding.UTF8.GetString(buffer, 0, receiveCount), "(?<!^)(?=C,[1367],)"))
					{
						Console.WriteLine(message);

						string[] ary = message.Split(',');
						// Codes handled: 1 ready (version in field 2), 3 close, 6 segment done (index
						// in field 3), 7 notify.
						if (ary.Length > 1 && ary[0] == "C")
						{
							if (ary[1] == "1")
							{
								//Server Ready
								if (ary.Length == 3)
								{
									// Readiness is the server's answer, with or without a ServerReady
									// handler; it is set first so a handler may send at once.
									IsReady = true;
									if (ServerReady != null)
									{
										ServerReady(ServerIP, ary[2]);
									}
								}
							}
							else if (ary[1] == "3")
							{
								//C,3 Close
								soc.Disconnect(false);
								soc.Close();
								soc.Dispose();
								// Only the local copy is cleared; mainSocket still refers to the
								// disposed socket.
								soc = null;
								ServerClose?.Invoke(ServerIP);

								return;
							}
							else if (ary[1] == "6")
							{
								//Segment File Send Success
								if (ary.Length == 4)
								{
									SendSegmentFileFinish?.Invoke(ServerIP, ary[3]);
								}
							}
							else if (ary[1] == "7")
							{
								//Server Notify
								if (ary.Length == 4)
								{
									ReceiveServerNotify?.Invoke(ary[2], ary[3]);
								}
							}
						}
					}

					// Re-arms the read after the messages of each read; the close branch returns so no
					// read is posted on a closed socket.
					WaitForData(soc);
				}, null);
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		public void NotifyFileTransferStart(int fileCount)
		{
			try
			{
				if (mainSocket != null && mainSocket.Connected)
				{
					string message = $"C,5,{LocalIP},{fileCount.ToString()}";
					Byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);
					mainSocket.Send(byData);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
		}

		public void SendFile(string fullPath, string index)
		{
			try
			{
				if (!mainSocket.Connected)
				{
					throw new Exception("Server 斷線");
				}

				if (!IsReady)
				{
					throw new Exception("Server 尚未就緒");
				}

				if (!System.IO.File.Exists(fullPath))
				{
					throw new Exception("傳輸檔案不存在");
				}

				System.IO.FileInfo file = new System.IO.FileInfo(fullPath);
				// Header widths: size 10 digits, name padded to 255 UTF-8 bytes, index 6 digits, e.g.
				// 1234 bytes → "0000001234". A name longer than 255 bytes does not fit and is refused.
				int nameBytes = Encoding.UTF8.GetByteCount(file.Name);
				if (nameBytes > 255)
				{
					throw new Exception("傳輸檔案名稱過長");
				}
				string message = $"B,{file.Length.ToString().PadLeft(10, '0')},{file.Name.PadRight(255 - nameBytes + file.Name.Length, ' ')},{index.PadLeft(6, '0')}";
				Byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);

				// The header goes out directly before the file bytes. Sent by plain blocking sends on a
				// pool thread, not BeginSendFile: Mono's SendFile could spin after sending, holding a
				// pool thread, so later callbacks came late and its completion met the closed socket.
				Action sendHeaderAndFile = () =>
				{
					mainSocket.Send(byData);
					mainSocket.Send(System.IO.File.ReadAllBytes(fullPath));
				};
				sendHeaderAndFile.BeginInvoke(SendFileCallback, sendHeaderAndFile);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
		}

		private void SendFileCallback(IAsyncResult iar)
		{
			try
			{
				((Action)iar.AsyncState).EndInvoke(iar);
				SendFileFinish?.Invoke(ServerIP);
			}
			catch (Exception ex)
			{
				// Any send failure ends the session; callers learn of it only through
				// FailSendFile.
				mainSocket.Close();
				Console.WriteLine(ex.Message);
				OnFailSendFile(new EventArgs());
			}
		}

		public event EventHandler FailSendFile;

		protected virtual void OnFailSendFile(EventArgs e)
		{
			if (FailSendFile != null)
			{
				FailSendFile(this, e);
			}
		}


		public void Close()
		{
			try
			{
				if (mainSocket != null && mainSocket.Connected)
				{
					// Goodbye message is sent before shutdown so the server can tell a clean close
					// from a dropped one.
					string message = $"C,4,{LocalIP}";
					Byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);
					mainSocket.Send(byData);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
			finally
			{
				// Shutdown and Disconnect errors are swallowed so Close and Dispose always run.
				try
				{
					mainSocket.Shutdown(SocketShutdown.Both);
					mainSocket.Disconnect(false);
				}
				catch(SocketException)
				{
				}
				catch(Exception)
				{
				}

				if (mainSocket != null)
				{
					mainSocket.Close();
					mainSocket.Dispose();
				}
			}
		}

		public void NotifyMessage(string message)
		{
			try
			{
				if (mainSocket != null && mainSocket.Connected)
				{
					string msg = $"C,7,{LocalIP},{message}";
					Byte[] byData = System.Text.Encoding.UTF8.GetBytes(msg);
					mainSocket.Send(byData);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
		}
	}
}
