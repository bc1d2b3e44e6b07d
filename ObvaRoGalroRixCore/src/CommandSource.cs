/*
 * Turns raw bytes from client sockets into Command objects and sends text replies back.
 * ProcessData collects bytes in the connection's token until a line feed. ProcessMessage decodes
 * the line as UTF-8, applies every key="value" pair through a case-insensitive table of setters,
 * validates the result and raises NewCommand. Whatever ReturnMessage comes back, including an
 * error, is encoded and queued by ProcessReturn, which also clears the token for the next message.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.GalroRix.Connection;
using ObvaRo.ObvaRo4;
using System.Net.Sockets;
using NLog;

namespace ObvaRo.GalroRix.Core
{
	public class CommandSource : SocketConnection
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		///<summary>
		/// Raised by CommandSource when it receives a new command from a client
		///</summary>
		public event Func<Command, ReturnMessage> NewCommand;

		/// <summary>
		/// Only double-quoted, non-empty values match. Text outside key="value" pairs is ignored
		/// rather than rejected.
		/// </summary>
		private readonly Regex commandRegex = new Regex("(?<key>\\w+)=\"(?<value>[^\"]+)\"");
		/// <summary>
		/// Catches keys whose value opens with a single quote, which commandRegex would otherwise
		/// skip without a word.
		/// </summary>
		private readonly Regex invalidCommandRegex = new Regex("(?<key>\\w+)='");
		/// <summary>
		/// Keys compare case-insensitively, so "MAC" and "mac" reach the same setter. A repeated
		/// key runs its setter again and the last value wins.
		/// </summary>
		private readonly Dictionary<string, Action<Command, string>> propertySetters = new Dictionary<string, Action<Command, string>>(StringComparer.InvariantCultureIgnoreCase);

		public CommandSource(int port, int numberConnections)
			: base(port, numberConnections, 128)
		{
			// Hub query
			propertySetters.Add("hubQuery", (Command cmd, string value) => cmd.HubQuery = value);
			propertySetters.Add("hq", (Command cmd, string value) => cmd.HubQuery = value);

			// RR identifiers
			propertySetters.Add("name", (Command cmd, string value) => cmd.Name = value);
			propertySetters.Add("mac", (Command cmd, string value) => cmd.MacAddress = IpUtils.StrToMacAddrBytes(value));
			propertySetters.Add("ip", (Command cmd, string value) => cmd.IpAddress = IPAddress.Parse(value));
			// Stores the host name and resolves it to its first address, which is what counts as
			// the id. A DNS failure throws and is reported as a failed assignment.
			propertySetters.Add("host", (Command cmd, string value) => { cmd.Host = value; cmd.IpAddress = Dns.GetHostAddresses(value).FirstOrDefault(); });
			
			// Send IR
			propertySetters.Add("dataset", (Command cmd, string value) => cmd.DatasetName = value);
			propertySetters.Add("maxlengths", (Command cmd, string value) => cmd.MaxLengths = int.Parse(value));
			propertySetters.Add("signal", (Command cmd, string value) => cmd.SignalName = value);
			propertySetters.Add("data", (Command cmd, string value) => cmd.Data = value);
			// Single quotes become double quotes, so JSON can be sent inside the double-quoted
			// value.
			propertySetters.Add("jsondata", (Command cmd, string value) => cmd.JsonData = value.Replace('\'', '"')); // JSON only with double quotes so need to escape with single quotes
			
			// Send on specific outputs
			propertySetters.Add("output", (Command cmd, string value) => cmd.Outputs = ParseOutputs(value));

			// Repeating
			propertySetters.Add("repeats", (Command cmd, string value) => 
			{
				// A parse failure or a count over 255 throws here and reaches the client as a
				// "Failed to assign" error.
				int repeats = int.Parse(value);
				if(repeats > 255)
				{
					throw new Exception("Repeat count must be less than 256");
				}
				cmd.RepeatCount = repeats;
			});

			propertySetters.Add("duration", (Command cmd, string value) => cmd.RepeatDuration = int.Parse(value));
			propertySetters.Add("hardwareQuery", (Command cmd, string value) => cmd.HardwareQuery = value);

			// Firmware upgrade
			propertySetters.Add("file", (Command cmd, string value) => cmd.File = value);

			// Start Periodic data sending
			propertySetters.Add("startRepeat", (Command cmd, string value) => cmd.StartRepeat = true);
		}

		/// <summary>
		/// Splits on commas. Each part is a single port or an inclusive range, with an optional
		/// ":power" that defaults to DefaultOutputPower. Example: "1-3:20,5" gives ports 1, 2 and 3
		/// at power 20 and port 5 at 33. A range whose start exceeds its end adds no ports.
		/// </summary>
		public static OutputPort[] ParseOutputs(string outputStr)
		{
			List<OutputPort> outputs = new List<OutputPort>();
			string[] parts = outputStr.Split(',');
			foreach (string part in parts)
			{
				int power = Command.DefaultOutputPower;
				string ports;
				int power_idx = part.IndexOf(':');
				if (power_idx < 0)
				{
					ports = part;
				}
				else
				{
					ports = part.Substring(0, power_idx);
					power = int.Parse(part.Substring(power_idx + 1));
				}

				int dash_idx = ports.IndexOf('-');
				int start_port, end_port;
				if (dash_idx < 0)
				{
					start_port = end_port = int.Parse(ports);
				}
				else
				{
					start_port = int.Parse(ports.Substring(0, dash_idx));
					end_port = int.Parse(ports.Substring(dash_idx + 1));
				}

				for (int port = start_port; port <= end_port; port++)
				{
					outputs.Add(new OutputPort(port, power));
				}
			}

			return outputs.ToArray();
		}

		/// <summary>
		/// Copies bytes into InMessage up to the first LF, which is not stored. The bytes after it
		/// go to Pending, and true reports a complete message. False means the line continues in a
		/// later receive.
		/// </summary>
		protected override bool ProcessData(byte[] data, RrHubAsyncUserToken userToken)
		{
			foreach (byte b in data)
			{
				if (b == 10) // LF = end of client message
				{
					// Bytes after the LF begin the next message.
					userToken.Pending = data[(Array.IndexOf(data, (byte)10) + 1)..];
					return true;
				}
				userToken.InMessage.Add(b);
			}
			return false;
		}

		protected override void ProcessMessage(SocketAsyncEventArgs socketAsyncEventArgs)
		{
			RrHubAsyncUserToken userToken = (RrHubAsyncUserToken)socketAsyncEventArgs.UserToken;

			string message = Encoding.UTF8.GetString(userToken.InMessage.ToArray());
			logger.Trace("Message from client at {0}: '{1}'", ((IPEndPoint)userToken.Socket.RemoteEndPoint).Address, message);
			// A null reply sends nothing now. The command still holds ProcessReturn and the event
			// args for a later answer.
			ReturnMessage returnMessage = ProcessMessage(message, socketAsyncEventArgs);
			if(returnMessage != null) {
				ProcessReturn(returnMessage, socketAsyncEventArgs);
			}

		}

		/// <summary>
		/// Checks run in order: empty message, single-quoted values, each pair, then Command
		/// validation. The first failure ends processing and its text becomes the reply. Curly
		/// quotes are straightened only after the single-quote check, just before pairs are
		/// matched.
		/// </summary>
		public ReturnMessage ProcessMessage(string message, SocketAsyncEventArgs socketAsyncEventArgs)
		{
			// Check the message is not empty
			if (string.IsNullOrWhiteSpace(message))
			{
				return RaiseError("No command given.");
			}

			// Check for bad quotes
			if(invalidCommandRegex.Matches(message).Count > 0)
			{
				return RaiseError("Command not in correct format.");
			}

			Command command = new Command() { ProcessReturn = ProcessReturn, SocketAsyncEventArgs = socketAsyncEventArgs };
			message = message.Replace('”', '"').Replace('“', '"');
			MatchCollection matches = commandRegex.Matches(message);
			foreach (Match match in matches)
			{
				string commandName = match.Groups["key"].Value;
				if (propertySetters.TryGetValue(commandName, out Action<Command, string> value))
				{
					string commandValue = match.Groups["value"].Value;
					try
					{
						value.Invoke(command, commandValue);
					}
					catch (Exception e)
					{
						return RaiseError($"Failed to assign {commandValue} to {commandName}. {e.Message}");
					}
				}
				else
				{ // This doesn't really matter but shows we are not parsing the message well.
					return RaiseError("Unknown property '" + commandName + "'");
				}
			}

			if (!command.IsOK)
			{
				return RaiseError(command.GetFirstError());
			}
			return RaiseNewCommand(command);
		}

		/// <summary>
		/// Clearing InMessage and resetting BytesSent before SetupSend prepare the token for this
		/// send and for the next incoming message.
		/// </summary>
		public void ProcessReturn(ReturnMessage returnMessage, SocketAsyncEventArgs socketAsyncEventArgs)
		{
			RrHubAsyncUserToken userToken = (RrHubAsyncUserToken)socketAsyncEventArgs.UserToken;

			logger.Trace($"Return to client at {((IPEndPoint)userToken.Socket.RemoteEndPoint).Address}: {returnMessage}");
			userToken.InMessage.Clear();
			userToken.BytesSent = 0;
			userToken.OutMessage = Encoding.UTF8.GetBytes(returnMessage.Message);
			SetupSend(socketAsyncEventArgs);
		}

		private ReturnMessage RaiseError(string message)
		{
			logger.Error(message);
			return new ReturnMessage(message);
		}

		/// <summary>
		/// With no subscriber the client still gets an empty reply.
		/// </summary>
		private ReturnMessage RaiseNewCommand(Command command)
		{
			if (NewCommand == null)
			{
				return new ReturnMessage("");
			}
			return NewCommand(command);
		}
	}
}
