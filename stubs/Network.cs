// Stand-in for the ObvaRo device SDK (not the maker's code): network and USB locations, MAC text, and the in-memory network device.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using ObvaRo.IR;
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.ObvaRo4.StreamIO.IP
{
	public class NetworkInfo
	{
		public enum AddressAssignEnum
		{
			DHCP,
			STATIC
		}

		public IPAddress IpAddress { get; set; }

		public IPAddress SubnetMask { get; set; }

		public IPAddress GatewayAddress { get; set; }

		public AddressAssignEnum IpAssignment { get; set; }

		public string MacAddress { get; set; }
	}

	public static class IpUtils
	{
		/// <summary>
		/// "00:11:22:AA:BB:CC" or "00-11-22-aa-bb-cc" to six bytes. Null, empty or blank text gives
		/// null; anything else that is not six two-digit hex groups throws FormatException.
		/// </summary>
		public static byte[] StrToMacAddrBytes(string mac)
		{
			if (string.IsNullOrWhiteSpace(mac))
			{
				return null;
			}
			string[] parts = mac.Trim().Split(':', '-');
			if (parts.Length != 6)
			{
				throw new FormatException($"'{mac}' is not a MAC address: expected six hex pairs such as 00:11:22:AA:BB:CC.");
			}
			byte[] bytes = new byte[6];
			for (int i = 0; i < 6; i++)
			{
				if (parts[i].Length != 2 || !byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
				{
					throw new FormatException($"'{mac}' is not a MAC address: '{parts[i]}' is not a two-digit hex number.");
				}
			}
			return bytes;
		}

		/// <summary>
		/// Bytes to upper-case hex pairs joined by ':'; null gives null.
		/// </summary>
		public static string MacAddrBytesToStr(byte[] mac)
		{
			if (mac == null)
			{
				return null;
			}
			return string.Join(":", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
		}
	}

	public class ObvaRo4IpLocationInfo : LocationInfo
	{
		protected byte[] macAddress;
		protected IPAddress ipAddress;

		public ObvaRo4IpLocationInfo(byte[] mac, IPAddress ip, ObvaRoType type)
		{
			macAddress = mac;
			ipAddress = ip;
			RRType = type;
			Name = "ObvaRo-" + ip;
		}

		public byte[] MACAddress => macAddress;

		public IPAddress IPAddress => ipAddress;
	}
}

namespace ObvaRo.ObvaRo4.StreamIO.XS
{
	public class ObvaRo4XSLocationInfo : ObvaRo4IpLocationInfo
	{
		/// <summary>
		/// Null unless a subclass sets it.
		/// </summary>
		protected IObvaRo obvaRo;

		public ObvaRo4XSLocationInfo(byte[] macAddress, IPAddress ipAddress, LocationInfo.ObvaRoType rrType)
			: base(macAddress, ipAddress, rrType)
		{
		}

		public override IObvaRo GetObvaRo()
		{
			return obvaRo;
		}
	}
}

namespace ObvaRo.ObvaRo4.StreamIO.XPort
{
	public class ObvaRo4XPortLocationInfo : ObvaRo4IpLocationInfo
	{
		public ObvaRo4XPortLocationInfo(byte[] mac, IPAddress ip)
			: base(mac, ip, ObvaRoType.Ethernet)
		{
		}
	}

	/// <summary>
	/// Network-module setup of an MK-III. The stand-in has no module to talk to, so both calls
	/// only trace.
	/// </summary>
	public class NodeSetup
	{
		private readonly ObvaRo4XPortLocationInfo location;

		public NodeSetup(ObvaRo4XPortLocationInfo location)
		{
			this.location = location;
		}

		public void GetSetupData()
		{
			Trace.WriteLineIf(RRTrace.networkTraceSwitch.TraceInfo, "Stand-in: read setup data of " + location);
		}

		public void ResetNode()
		{
			Trace.WriteLineIf(RRTrace.networkTraceSwitch.TraceInfo, "Stand-in: reset network module of " + location);
		}
	}
}

namespace ObvaRo.ObvaRo4.StreamIO.X
{
	public class ObvaRoXIpLocationInfo : ObvaRo4IpLocationInfo
	{
		public ObvaRoXIpLocationInfo(byte[] mac, IPAddress ip)
			: base(mac, ip, ObvaRoType.ObvaRoXIp)
		{
		}
	}

	/// <summary>
	/// In-memory network device, one per location: connecting only flips a flag and raises
	/// ConnStateChanged, output is accepted and dropped, network settings are only held.
	/// </summary>
	public class ObvaRoX : IObvaRo4_III
	{
		private const int OutputCount = 16;
		private const int FullPower = 100;

		private static readonly Dictionary<LocationInfo, ObvaRoX> instances = new Dictionary<LocationInfo, ObvaRoX>();

		private readonly LocationInfo location;
		private readonly object stateLock = new object();
		private bool connected;
		private NetworkInfo networkInfo;
		private OutputList enabledOutputs = new OutputList();

		private ObvaRoX(LocationInfo location)
		{
			this.location = location;
			networkInfo = InitialNetworkInfo(location);
		}

		/// <summary>
		/// The one device object for this location (compared by reference), made on first use.
		/// </summary>
		public static ObvaRoX GetInstance(LocationInfo location)
		{
			if (location == null)
			{
				throw new ArgumentNullException(nameof(location));
			}
			lock (instances)
			{
				if (!instances.TryGetValue(location, out ObvaRoX device))
				{
					device = new ObvaRoX(location);
					instances.Add(location, device);
				}
				return device;
			}
		}

		/// <summary>
		/// Scan stand-in: no hardware is attached here, so nothing is ever found.
		/// </summary>
		public static List<LocationInfo> FindObvaRos()
		{
			return new List<LocationInfo>();
		}

		/// <summary>
		/// Stand-in for the UDP network-interface reset: a restarting interface drops the
		/// connection, so the known device for this location (if any) disconnects.
		/// </summary>
		public static void ResetNetworkInterface(LocationInfo location)
		{
			ObvaRoX device;
			lock (instances)
			{
				if (location == null || !instances.TryGetValue(location, out device))
				{
					return;
				}
			}
			device.Disconnect();
		}

		/// <summary>
		/// Disconnects and forgets every device object.
		/// </summary>
		public static void DisposeAll()
		{
			List<ObvaRoX> all;
			lock (instances)
			{
				all = instances.Values.ToList();
				instances.Clear();
			}
			foreach (ObvaRoX device in all)
			{
				device.Disconnect();
			}
		}

		public event EventHandler<ConnStateChangedEventArgs> ConnStateChanged;

		public string FirmwareVersion => "stand-in";

		public DeviceInfo DeviceInformation => new DeviceInfo { ProductName = location.ProductName };

		public LocationInfo LocationInformation => location;

		public bool IsConnected
		{
			get
			{
				lock (stateLock)
				{
					return connected;
				}
			}
		}

		public void Connect()
		{
			SetConnected(true);
		}

		public void Disconnect()
		{
			SetConnected(false);
		}

		/// <summary>
		/// Throws InvalidOperationException when not connected; otherwise the signal is accepted.
		/// </summary>
		public void OutputModulatedSignal(IRPacket signal)
		{
			if (signal == null)
			{
				throw new ArgumentNullException(nameof(signal));
			}
			if (!IsConnected)
			{
				throw new InvalidOperationException("Not connected to ObvaRo " + location.Name + ".");
			}
			Trace.WriteLineIf(RRTrace.sdkTraceSwitch.TraceVerbose, $"Stand-in: {location.Name} output signal '{signal.Name}'.");
		}

		/// <summary>
		/// No-op: with nothing to protect in memory, a real lock would only risk being left held
		/// by a caller that fails between LockRR4 and ReleaseRR4.
		/// </summary>
		public void LockRR4()
		{
		}

		public void ReleaseRR4()
		{
		}

		/// <summary>
		/// Off clears the enabled outputs; on enables outputs 1 to 16 at full power (100).
		/// </summary>
		public void SetAllIROutputsEnabled(bool onOff)
		{
			OutputList outputs = new OutputList();
			if (onOff)
			{
				for (int port = 1; port <= OutputCount; port++)
				{
					outputs.Add(new OutputPort(port, FullPower));
				}
			}
			EnabledIROutputs = outputs;
		}

		/// <summary>
		/// Setting null means no outputs.
		/// </summary>
		public OutputList EnabledIROutputs
		{
			get
			{
				lock (stateLock)
				{
					return enabledOutputs;
				}
			}
			set
			{
				lock (stateLock)
				{
					enabledOutputs = value ?? new OutputList();
				}
			}
		}

		/// <summary>
		/// Only held in memory; setting it does not move the device.
		/// </summary>
		public NetworkInfo NetworkInfo
		{
			get
			{
				lock (stateLock)
				{
					return networkInfo;
				}
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}
				lock (stateLock)
				{
					networkInfo = value;
				}
			}
		}

		/// <summary>
		/// A restarting device drops the connection; a factory reset also restores the network
		/// settings made from the location.
		/// </summary>
		public void ResetDevice(bool factory)
		{
			if (factory)
			{
				NetworkInfo = InitialNetworkInfo(location);
			}
			Disconnect();
		}

		private void SetConnected(bool value)
		{
			lock (stateLock)
			{
				if (connected == value)
				{
					return;
				}
				connected = value;
			}
			ConnectionStatus state = value ? ConnectionStatus.Connected : ConnectionStatus.Disconnected;
			ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(state));
		}

		/// <summary>
		/// Static settings from the location: its address, a /24 mask, gateway .1 of that subnet,
		/// the MAC as text. A location without an address gets 0.0.0.0 throughout.
		/// </summary>
		private static NetworkInfo InitialNetworkInfo(LocationInfo location)
		{
			ObvaRo4IpLocationInfo ipLocation = location as ObvaRo4IpLocationInfo;
			IPAddress ip = ipLocation?.IPAddress ?? IPAddress.Any;
			IPAddress gateway = IPAddress.Any;
			if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any))
			{
				byte[] bytes = ip.GetAddressBytes();
				bytes[3] = 1;
				gateway = new IPAddress(bytes);
			}
			return new NetworkInfo
			{
				IpAddress = ip,
				SubnetMask = IPAddress.Parse("255.255.255.0"),
				GatewayAddress = gateway,
				IpAssignment = NetworkInfo.AddressAssignEnum.STATIC,
				MacAddress = IpUtils.MacAddrBytesToStr(ipLocation?.MACAddress)
			};
		}
	}
}

namespace ObvaRo.ObvaRo4.Usb.ObvaRoPico
{
	public class ObvaRoPicoLocationInfo : LocationInfo
	{
		/// <summary>
		/// The serial and device numbers only address a real USB device, so the stand-in does not
		/// keep them.
		/// </summary>
		public ObvaRoPicoLocationInfo(int serialNumber, int deviceNumber, string name)
		{
			RRType = ObvaRoType.RRPico;
			Name = name;
		}
	}
}
