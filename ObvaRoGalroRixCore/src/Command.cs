/*
 * Holds one parsed client request. It is either a hub query, a raw hardware query, or an IR send
 * aimed at exactly one device, with output, repeat and upgrade options. GetFirstError checks that
 * the fields fit together, and IsOK wraps it. ObvaRoId, Target and ToString turn the request into
 * text for replies and logs. The command also carries the socket event args and a ProcessReturn
 * callback, so whoever handles it can reply to the client that sent it.
 */
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO.IP;
using System;
using System.Linq;
using System.Net;

namespace ObvaRo.GalroRix.Core
{
	public class Command
	{
		/// <summary>
		/// Cause of the message received
		/// </summary>
		public System.Net.Sockets.SocketAsyncEventArgs SocketAsyncEventArgs
		{ get; set; }

		/// <summary>
		/// Raw query text for the hub itself. When it is non-empty, GetFirstError accepts the
		/// command without any device id or IR data.
		/// </summary>
		public string HubQuery
		{ get; set; }

		public bool IsHubQuery
		{
			get { return !string.IsNullOrEmpty(HubQuery); }
		}

		/// <summary>
		/// ObvaRo identification: alias (name), MAC address, IP address or host name
		/// </summary>
		public string Name
		{ get; set; }

		/// <summary>
		/// ObvaRo identification: MAC address
		/// </summary>
		public byte[] MacAddress
		{ get; set; }
		
		/// <summary>
		/// ObvaRo identification: IP address
		/// </summary>
		public IPAddress IpAddress
		{ get; set; }
		
		/// <summary>
		/// ObvaRo identification: host name
		/// </summary>
		public string Host
		{ get; set; }

		/// <summary>
		/// Database dataset name
		/// </summary>
		public string DatasetName
		{ get; set; }

		/// <summary>
		/// Database signal name
		/// </summary>
		public string SignalName
		{ get; set; }

		/// <summary>
		/// RR Data
		/// </summary>
		public string Data
		{ get; set; }

		/// <summary>
		/// Max lengths
		/// </summary>
		public int? MaxLengths
		{ get; set; }

		/// <summary>
		/// RR IR Data
		/// </summary>
		public string JsonData
		{ get; set; }

		/// <summary>
		/// Output ports to send on and the output power
		/// </summary>
		public OutputPort[] Outputs { get; set; }

		/// <summary>
		/// Default output power if not specified
		/// </summary>
		public const int DefaultOutputPower = 33;

		/// <summary>
		/// RepeatCount and RepeatDuration exclude each other: GetFirstError rejects both being
		/// non-zero, except for hardware queries.
		/// </summary>
		public int RepeatCount
		{ get; set; }

		public int RepeatDuration
		{ get; set; }

		public bool StartRepeat
		{ get; set; }

		public bool StopRepeat
		{ get; set; }

		/// <summary>
		/// Raw hardware query (to ObvaRo device)
		/// </summary>
		public string HardwareQuery
		{ get; set; }

		/// <summary>
		/// Upgrade data
		/// </summary>
		public string File
		{ get; set; }

		public bool IsHardwareQuery
		{
			get { return !string.IsNullOrEmpty(HardwareQuery); }
		}

		public bool IsQuery
		{
			get { return IsHubQuery || IsHardwareQuery; }
		}

		/// <summary>
		/// Counts Name, MacAddress and IpAddress. Host is not counted itself; it counts through the
		/// IpAddress that the "host" setter fills in, so a host that resolves to no address adds
		/// nothing. Example: name plus mac gives 2.
		/// </summary>
		private int IdCount
		{
			get
			{
				int count = 0;
				if (!string.IsNullOrEmpty(Name))
				{
					count++;
				}
				if (MacAddress != null)
				{
					count++;
				}
				if(IpAddress != null)
				{
					count++;
				}
				return count;
			}
		}

		// Check for:
		// 1) have one and only one RR identifier
		// 2) if not doing query, then need IR dataset/signal and/or raw RR data
		// 3) if have repeat duration then don't have repeat count with it
		// NB, do not do the checks if we are performing a rawhwquery 
		// because we don't need or want any IR data and it causes errors to
		// return to the client as there are no columns with this configuration.

		/// <summary>
		/// If have exactly one RR identification
		/// </summary>
		public bool HaveUnambiguousId
		{
			get { return IdCount == 1; }
		}

		/// <summary>
		/// Return first error or null if no errors
		/// </summary>
		public string GetFirstError()
		{
			// Hub queries are checked before ids, so a hub query with no device id is valid.
			if (IsHubQuery)
			{
				return null;
			}
			if (IdCount == 0)
			{
				return "No id given. Must supply name, mac address (mac), ip address (ip) or host name (host)";
			}
			if (IdCount > 1)
			{
				return "Too many ids given. Require exactly one of name, mac, ip or host";
			}
			// A hardware query needs only a single id; the IR source and repeat checks below are
			// skipped for it.
			if (string.IsNullOrEmpty(HardwareQuery))
			{
				if (!HaveValue(Data) && !HaveValue(JsonData))
				{ // If not directly supplying IR data, then need to have dataset/signal
					// Without direct data, dataset and signal must come as a pair. Example:
					// dataset="A" alone returns the missing-signal message, and neither key
					// returns the no-signal message.
					if (!HaveValue(DatasetName) && HaveValue(SignalName))
					{
						return "The 'dataset' parameter must be specified with the 'signal' parameter.";
					}
					else if (HaveValue(DatasetName) && !HaveValue(SignalName))
					{
						return "The 'signal' parameter must be specified with the 'dataset' parameter.";
					}
					else if (!HaveValue(DatasetName) && !HaveValue(SignalName))
					{
						return "No IR signal or data specified. Must give either 'dataset' and 'signal' or 'data' parameters.";
					}
				}
				else
				{ // We have some raw IR data
					if (HaveValue(DatasetName) || HaveValue(SignalName))
					{ // Don't do this as then precedence unclear and don't need it anyway
						return "Cannot specify 'dataset' and/or 'signal' when passing data or JSON data directly.";
					}
					if (HaveValue(Data) && HaveValue(JsonData)) // No point in supplying both
					{
						return "Cannot specify both 'data' and 'jsonData'.";
					}
				}
				// Example: repeats=3 with duration=10 fails here, while repeats=3 alone passes.
				if (RepeatCount != 0 && RepeatDuration != 0) 
				{
					return "Error: repeats and duration cannot be used together.";
				}
			}
			return null;
		}

		public bool IsOK
		{
			get { return GetFirstError() == null; }
		}

		/// <summary>
		/// Uses the first id that is set, in the order name, mac, ip. A command built from a host
		/// shows as its resolved ip. Returns "UNKNOWN" if no id is set.
		/// </summary>
		public string ObvaRoId
		{
			get
			{
				if(!string.IsNullOrEmpty(Name))
				{
					return "name = " + Name;
				}
				if(MacAddress != null) {
					return "mac = " + IpUtils.MacAddrBytesToStr(MacAddress);
				}
				if(IpAddress != null)
				{
					return "ip = " + IpAddress;
				}
				return "UNKNOWN";
			}
		}

		public string Target
		{
			get 
			{ 
				if(IsHubQuery)
				{
					return "hub";
				}
				return "ObvaRo with " + ObvaRoId;
			}
		}

		/// <summary>
		/// Reply callback copied from the CommandSource when the command is built. It is used with
		/// SocketAsyncEventArgs to answer the client that sent the command.
		/// </summary>
		public Action<ReturnMessage, System.Net.Sockets.SocketAsyncEventArgs> ProcessReturn;

		/// <summary>
		/// MaxLengths is 16 unless a maxlengths key overrides it.
		/// </summary>
		public Command()
		{
			MaxLengths = 16;
			RepeatDuration = 0;
		}

		/// <summary>
		/// Queries render as their raw text and IR sends as dataset/signal. Example: "TV/Power on
		/// outputs 1:33,2:33" when outputs were given.
		/// </summary>
		public override string ToString()
		{
			if (IsQuery)
			{
				if (IsHubQuery)
				{
					return HubQuery;
				}
				else
				{
					return HardwareQuery;
				}
			}
			else
			{
				if (Outputs != null)
				{
					string outputs = string.Join(",", Outputs.Select(o => $"{o.PortNumber}:{o.PowerLevel}"));
					return $"{DatasetName}/{SignalName} on outputs {outputs}";
				}
				else
				{
					return DatasetName + "/" + SignalName;

				}
			}

		}

		private bool HaveValue(string value)
		{
			return !string.IsNullOrEmpty(value);
		}
	}
}
