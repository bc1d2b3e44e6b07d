using System.Net.Sockets;

namespace ObvaRo.GalroRix.Connection
{
	/// <summary>
	/// The state of one client connection: the message coming in and the reply going out.
	/// </summary>
	public class RrHubAsyncUserToken
	{
		public Socket Socket
		{ get; set; }

		public List<byte> InMessage
		{ get; } = new List<byte>();

		/// <summary>
		/// Bytes received after the end of the message in hand; they begin the next message.
		/// </summary>
		public byte[] Pending
		{ get; set; } = Array.Empty<byte>();

		public byte[] OutMessage
		{ get; set; }

		public int BytesSent
		{ get; set; }

		/// <summary>
		/// Whether a receive is outstanding, so that a second reply to the same message does not
		/// start another one.
		/// </summary>
		internal bool Receiving;
	}
}
