// Stand-in for the ObvaRo device SDK (not the maker's code): the signal database, its XML and text files, and signal JSON.
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ObvaRo.AvDeviceDb;
using ObvaRo.IR;
using ObvaRo.ObvaRo4.StreamIO.XPort;

namespace ObvaRo.AvDeviceDb
{
	/// <summary>
	/// A named set of signals for one controlled device (a TV, a set-top box). Names are unique,
	/// ignoring case; signals keep the order they were added in.
	/// </summary>
	public class AVDevice
	{
		private readonly List<IRPacket> signals = new List<IRPacket>();

		public AVDevice(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentException("A device needs a name.", nameof(name));
			}
			Name = name;
		}

		public string Name { get; }

		public IEnumerable<IRPacket> Signals => signals;

		/// <summary>
		/// Adds the signal. When a signal of the same name (ignoring case) exists, overwrite
		/// replaces it in place; otherwise ArgumentException is thrown.
		/// </summary>
		public void AddSignal(IRPacket signal, bool overwrite)
		{
			if (signal == null)
			{
				throw new ArgumentNullException(nameof(signal));
			}
			if (string.IsNullOrWhiteSpace(signal.Name))
			{
				throw new ArgumentException($"A signal of device '{Name}' has no name.", nameof(signal));
			}
			int index = signals.FindIndex(s => string.Equals(s.Name, signal.Name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
			{
				signals.Add(signal);
			}
			else if (overwrite)
			{
				signals[index] = signal;
			}
			else
			{
				throw new ArgumentException($"Device '{Name}' already has a signal called '{signal.Name}'.");
			}
		}

		public IList<string> GetSignalNames()
		{
			return signals.Select(s => s.Name).ToList();
		}

		/// <summary>
		/// The signal of that name, ignoring case, or null.
		/// </summary>
		public IRPacket GetSignal(string name)
		{
			return signals.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>
	/// A set of devices; names are unique, ignoring case, and keep the order they were added in.
	/// </summary>
	public class AVDeviceDB
	{
		private readonly List<AVDevice> devices = new List<AVDevice>();

		public AVDeviceDB()
		{
		}

		public IEnumerable<AVDevice> AVDevices => devices;

		/// <summary>
		/// Throws ArgumentException when a device of that name (ignoring case) is already held.
		/// </summary>
		public void AddAVDevice(AVDevice device)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}
			if (GetAVDevice(device.Name) != null)
			{
				throw new ArgumentException($"There is already a device called '{device.Name}'.");
			}
			devices.Add(device);
		}

		public IList<string> GetAVDeviceNames()
		{
			return devices.Select(d => d.Name).ToList();
		}

		/// <summary>
		/// The device of that name, ignoring case, or null.
		/// </summary>
		public AVDevice GetAVDevice(string name)
		{
			return devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}
}

namespace ObvaRo.Util.Serialization
{
	/// <summary>
	/// What a load produced.
	/// </summary>
	public class SerializationResult<T>
	{
		public SerializationResult(T obj)
		{
			Object = obj;
		}

		public T Object { get; }
	}

	public static class Serializer
	{
		/// <summary>
		/// Data blocks in signal files may hold at most this many lengths (one hex digit indexes 16).
		/// </summary>
		private const int FileMaxLengths = 16;

		private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			PropertyNameCaseInsensitive = true
		};

		/// <summary>
		/// Reads &lt;AVDeviceDB&gt;&lt;AVDevice Name="TV"&gt;&lt;Signal Name="Power" Data="data block"/&gt;
		/// ...&lt;/AVDevice&gt;...&lt;/AVDeviceDB&gt;. Any problem throws an exception whose message
		/// names the file and, where it can, the line.
		/// </summary>
		public static SerializationResult<AVDeviceDB> AvDeviceDbFromXmlFile(string file)
		{
			if (string.IsNullOrWhiteSpace(file))
			{
				throw new ArgumentException("No signal database file was given.", nameof(file));
			}
			if (!File.Exists(file))
			{
				throw new FileNotFoundException($"Signal database file '{file}' was not found.", file);
			}
			XDocument doc;
			try
			{
				doc = XDocument.Load(file, LoadOptions.SetLineInfo);
			}
			catch (XmlException ex)
			{
				throw new FormatException($"Signal database file '{file}' is not well-formed XML: {ex.Message}", ex);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				throw new IOException($"Signal database file '{file}' could not be read: {ex.Message}", ex);
			}

			XElement root = doc.Root;
			if (root.Name.LocalName != "AVDeviceDB")
			{
				throw XmlError(file, root, $"the root element is <{root.Name.LocalName}>, expected <AVDeviceDB>.");
			}
			AVDeviceDB db = new AVDeviceDB();
			foreach (XElement deviceElement in root.Elements())
			{
				if (deviceElement.Name.LocalName != "AVDevice")
				{
					throw XmlError(file, deviceElement, $"unexpected element <{deviceElement.Name.LocalName}> in <AVDeviceDB>, expected <AVDevice>.");
				}
				AVDevice device = new AVDevice(RequiredAttribute(file, deviceElement, "Name"));
				foreach (XElement signalElement in deviceElement.Elements())
				{
					if (signalElement.Name.LocalName != "Signal")
					{
						throw XmlError(file, signalElement, $"unexpected element <{signalElement.Name.LocalName}> in device '{device.Name}', expected <Signal>.");
					}
					string name = RequiredAttribute(file, signalElement, "Name");
					string data = RequiredAttribute(file, signalElement, "Data");
					try
					{
						AddSignalFromDataBlock(device, name, data);
					}
					catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
					{
						throw XmlError(file, signalElement, $"device '{device.Name}', signal '{name}': {ex.Message}");
					}
				}
				try
				{
					db.AddAVDevice(device);
				}
				catch (ArgumentException ex)
				{
					throw XmlError(file, deviceElement, ex.Message);
				}
			}
			return new SerializationResult<AVDeviceDB>(db);
		}

		/// <summary>
		/// A ModulatedSignal as camelCase JSON: name, modulationFreq, lengths, sigData (numbers),
		/// noRepeats, intraSigPause.
		/// </summary>
		public static string IrPacketToJson(IRPacket packet)
		{
			if (packet == null)
			{
				throw new ArgumentNullException(nameof(packet));
			}
			if (packet is not ModulatedSignal signal)
			{
				throw new ArgumentException($"Signal '{packet.Name}' is of type {packet.GetType().Name}; only a ModulatedSignal can be written as JSON.", nameof(packet));
			}
			SignalJson json = new SignalJson
			{
				Name = signal.Name,
				ModulationFreq = signal.ModulationFreq,
				Lengths = signal.Lengths,
				SigData = signal.SigData?.Select(b => (int)b).ToArray(),
				NoRepeats = signal.NoRepeats,
				IntraSigPause = signal.IntraSigPause
			};
			return JsonSerializer.Serialize(json, jsonOptions);
		}

		/// <summary>
		/// Reads the JSON written by IrPacketToJson (names ignore case). Invalid JSON or an
		/// unusable signal throws FormatException saying why.
		/// </summary>
		public static IRPacket IrPacketFromJson(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				throw new FormatException("The signal JSON is empty.");
			}
			SignalJson parsed;
			try
			{
				parsed = JsonSerializer.Deserialize<SignalJson>(json, jsonOptions);
			}
			catch (JsonException ex)
			{
				throw new FormatException($"The signal JSON is not valid: {ex.Message}", ex);
			}
			if (parsed == null)
			{
				throw new FormatException("The signal JSON is null, not a signal object.");
			}
			byte[] sigData = null;
			if (parsed.SigData != null)
			{
				if (parsed.SigData.Any(i => i < 0 || i > byte.MaxValue))
				{
					throw new FormatException("The signal JSON has a sigData entry outside 0 to 255.");
				}
				sigData = parsed.SigData.Select(i => (byte)i).ToArray();
			}
			ModulatedSignal signal = new ModulatedSignal
			{
				Name = parsed.Name,
				ModulationFreq = parsed.ModulationFreq,
				Lengths = parsed.Lengths,
				SigData = sigData,
				NoRepeats = parsed.NoRepeats,
				IntraSigPause = parsed.IntraSigPause
			};
			string problem = signal.FindProblem();
			if (problem != null)
			{
				throw new FormatException($"The signal JSON does not hold a usable signal: {problem}.");
			}
			return signal;
		}

		/// <summary>
		/// Adds the named signal of a data block read from a signal file to the device.
		/// </summary>
		internal static void AddSignalFromDataBlock(AVDevice device, string name, string data)
		{
			ModulatedSignal signal = ObvaRo4XPort.DataBlockToModulatedSignal(data, FileMaxLengths);
			signal.Name = name;
			device.AddSignal(signal, false);
		}

		private static string RequiredAttribute(string file, XElement element, string name)
		{
			string value = element.Attribute(name)?.Value;
			if (string.IsNullOrWhiteSpace(value))
			{
				throw XmlError(file, element, $"<{element.Name.LocalName}> has no {name} attribute.");
			}
			return value.Trim();
		}

		private static FormatException XmlError(string file, XElement element, string message)
		{
			IXmlLineInfo lineInfo = element;
			string where = lineInfo.HasLineInfo() ? $", line {lineInfo.LineNumber}" : "";
			return new FormatException($"Signal database file '{file}'{where}: {message}");
		}

		/// <summary>
		/// The JSON shape of a ModulatedSignal; sigData is a number array, not base64.
		/// </summary>
		private class SignalJson
		{
			public string Name { get; set; }

			public double ModulationFreq { get; set; }

			public double[] Lengths { get; set; }

			public int[] SigData { get; set; }

			public int NoRepeats { get; set; }

			public double IntraSigPause { get; set; }
		}
	}

	public static class FileUtils
	{
		/// <summary>
		/// Reads one device from a text file: the first line that is not blank or a '#' comment is
		/// "Device &lt;name&gt;", then each line is "&lt;signal name&gt; &lt;data block&gt;" (the name
		/// is everything before the last space-separated token). Problems throw FormatException
		/// naming the file and line.
		/// </summary>
		public static AVDevice LoadirNetBoxFormatFile(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentException("No signal file was given.", nameof(path));
			}
			if (!File.Exists(path))
			{
				throw new FileNotFoundException($"Signal file '{path}' was not found.", path);
			}
			string[] lines = File.ReadAllLines(path);
			AVDevice device = null;
			for (int i = 0; i < lines.Length; i++)
			{
				int lineNumber = i + 1;
				string line = lines[i].Trim();
				if (line.Length == 0 || line.StartsWith('#'))
				{
					continue;
				}
				if (device == null)
				{
					string[] parts = line.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2 || !parts[0].Equals("Device", StringComparison.OrdinalIgnoreCase))
					{
						throw TextError(path, lineNumber, $"expected 'Device <name>', found '{line}'.");
					}
					device = new AVDevice(parts[1].Trim());
					continue;
				}
				int split = line.LastIndexOfAny(new[] { ' ', '\t' });
				if (split < 0)
				{
					throw TextError(path, lineNumber, $"expected '<signal name> <data block>', found '{line}'.");
				}
				string name = line.Substring(0, split).Trim();
				string data = line.Substring(split + 1);
				try
				{
					Serializer.AddSignalFromDataBlock(device, name, data);
				}
				catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
				{
					throw TextError(path, lineNumber, $"signal '{name}': {ex.Message}");
				}
			}
			if (device == null)
			{
				throw new FormatException($"Signal file '{path}' has no 'Device <name>' line.");
			}
			return device;
		}

		private static FormatException TextError(string path, int lineNumber, string message)
		{
			return new FormatException($"Signal file '{path}', line {lineNumber}: {message}");
		}
	}
}
