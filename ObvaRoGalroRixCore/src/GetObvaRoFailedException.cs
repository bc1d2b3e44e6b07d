namespace ObvaRo.GalroRix.Core
{
	/// <summary>
	/// Thrown when a device cannot be handed to a caller; Reason tells why.
	/// </summary>
	public class GetObvaRoFailedException : Exception
	{
		public enum ReasonEnum
		{
			NoSuchDevice,
			ConnectionFailed,
			Blocked
		}

		public ReasonEnum Reason
		{ get; }

		public GetObvaRoFailedException(ReasonEnum reason)
			: base("Failed to get ObvaRo device: " + reason)
		{
			Reason = reason;
		}

		public GetObvaRoFailedException(Exception innerException, ReasonEnum reason)
			: base("Failed to get ObvaRo device: " + reason, innerException)
		{
			Reason = reason;
		}
	}
}
