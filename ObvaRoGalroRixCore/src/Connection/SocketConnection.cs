using System.Net;
using System.Net.Sockets;
using NLog;

namespace ObvaRo.GalroRix.Connection
{
	/// <summary>
	/// TCP server: listens on a port, serves a limited number of clients at once, hands each
	/// received chunk to ProcessData and a complete message to ProcessMessage, and sends replies.
	/// </summary>
	public abstract class SocketConnection
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly int port;
		private readonly int receiveBufferSize;
		private readonly SemaphoreSlim connectionSlots;
		private readonly List<Socket> clients = new List<Socket>();
		private Socket listenSocket;

		protected SocketConnection(int port, int numberConnections, int receiveBufferSize)
		{
			this.port = port;
			this.receiveBufferSize = receiveBufferSize;
			connectionSlots = new SemaphoreSlim(numberConnections, numberConnections);
		}

		/// <summary>
		/// Adds a received chunk to the token's message; true when the message is complete.
		/// </summary>
		protected abstract bool ProcessData(byte[] data, RrHubAsyncUserToken userToken);

		protected abstract void ProcessMessage(SocketAsyncEventArgs socketAsyncEventArgs);

		/// <summary>
		/// Listens and accepts clients until Close; startupComplete is raised once listening.
		/// </summary>
		public void StartListening(EventHandler startupComplete)
		{
			try
			{
				listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
				listenSocket.Listen(100);
			}
			catch (SocketException e)
			{
				logger.Error("Failed to listen on port {0}: {1}", port, e.Message);
				return;
			}
			logger.Info("Listening for client connections on port {0}.", port);
			startupComplete?.Invoke(this, EventArgs.Empty);
			while (true)
			{
				connectionSlots.Wait();
				Socket client;
				try
				{
					client = listenSocket.Accept();
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					return;
				}
				logger.Debug("Client connected from {0}.", client.RemoteEndPoint);
				lock (clients)
				{
					clients.Add(client);
				}
				var readEventArgs = new SocketAsyncEventArgs();
				readEventArgs.SetBuffer(new byte[receiveBufferSize], 0, receiveBufferSize);
				readEventArgs.UserToken = new RrHubAsyncUserToken { Socket = client };
				readEventArgs.Completed += (sender, e) => ProcessReceive(e);
				StartReceive(readEventArgs);
			}
		}

		/// <summary>
		/// Sends token.OutMessage from BytesSent on, then handles what came after the message, or
		/// goes back to receiving.
		/// </summary>
		protected void SetupSend(SocketAsyncEventArgs e)
		{
			var token = (RrHubAsyncUserToken)e.UserToken;
			try
			{
				lock (token)
				{
					while (token.BytesSent < token.OutMessage.Length)
					{
						token.BytesSent += token.Socket.Send(token.OutMessage, token.BytesSent, token.OutMessage.Length - token.BytesSent, SocketFlags.None);
					}
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				CloseClient(e);
				return;
			}
			// Bytes that came after the message just answered are handled before receiving more.
			byte[] pending = token.Pending;
			token.Pending = Array.Empty<byte>();
			HandleData(e, pending);
		}

		private void StartReceive(SocketAsyncEventArgs e)
		{
			var token = (RrHubAsyncUserToken)e.UserToken;
			lock (token)
			{
				if (token.Receiving)
				{
					return;
				}
				token.Receiving = true;
			}
			try
			{
				if (!token.Socket.ReceiveAsync(e))
				{
					ProcessReceive(e);
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				CloseClient(e);
			}
		}

		private void ProcessReceive(SocketAsyncEventArgs e)
		{
			var token = (RrHubAsyncUserToken)e.UserToken;
			lock (token)
			{
				token.Receiving = false;
			}
			if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
			{
				CloseClient(e);
				return;
			}
			var data = new byte[e.BytesTransferred];
			Array.Copy(e.Buffer, e.Offset, data, 0, e.BytesTransferred);
			HandleData(e, data);
		}

		private void HandleData(SocketAsyncEventArgs e, byte[] data)
		{
			if (ProcessData(data, (RrHubAsyncUserToken)e.UserToken))
			{
				// The reply (now or from a callback) sends and then receives again.
				try
				{
					ProcessMessage(e);
				}
				catch (Exception ex)
				{
					logger.Error(ex.Message);
					CloseClient(e);
				}
				return;
			}
			StartReceive(e);
		}

		private void CloseClient(SocketAsyncEventArgs e)
		{
			var token = (RrHubAsyncUserToken)e.UserToken;
			lock (clients)
			{
				if (!clients.Remove(token.Socket))
				{
					return;
				}
			}
			logger.Debug("Client disconnected.");
			token.Socket.Close();
			connectionSlots.Release();
		}

		public void Close()
		{
			listenSocket?.Close();
			lock (clients)
			{
				clients.ForEach(c => c.Close());
				clients.Clear();
			}
		}
	}
}
