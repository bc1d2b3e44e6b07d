namespace ObvaRo.GalroRix.Core
{
	/// <summary>
	/// A reply to a client. Message is what goes on the wire and ends in LF, as client messages
	/// do. A multi-line message is a line "{", its lines, then a line "}".
	/// </summary>
	public class ReturnMessage
	{
		public ReturnMessage(string message)
		{
			Message = (message ?? "").TrimEnd('\n') + "\n";
		}

		public string Message
		{ get; private set; }

		public static ReturnMessage BeginMultilineMessage()
		{
			return new ReturnMessage("{");
		}

		public void AddLine(string line)
		{
			Message += line + "\n";
		}

		/// <summary>
		/// Closes the message in place; the returned object is this one.
		/// </summary>
		public ReturnMessage EndMultilineMessage()
		{
			Message += "}\n";
			return this;
		}

		public override string ToString()
		{
			return Message.TrimEnd('\n');
		}
	}
}
