// Stand-in for the ObvaRo device SDK (not the maker's code): device marker, locations, type predicates, trace switches.
using System.Diagnostics;

namespace ObvaRo
{
	/// <summary>
	/// Marker for every device interface.
	/// </summary>
	public interface IObvaRo
	{
	}

	/// <summary>
	/// Where a device can be found, and what kind of device it is.
	/// </summary>
	public class LocationInfo
	{
		public enum ObvaRoType
		{
			UsbSerial,
			Ethernet,
			IpStreamv4,
			RRPico,
			ObvaRoXIp
		}

		public string Name { get; set; }

		public ObvaRoType RRType { get; protected set; }

		public string ProductName
		{
			get
			{
				switch (RRType)
				{
					case ObvaRoType.UsbSerial:
						return "ObvaRo3 USB";
					case ObvaRoType.Ethernet:
						return "ObvaRo4 MK-III";
					case ObvaRoType.IpStreamv4:
						return "ObvaRo4 MK-IV";
					case ObvaRoType.RRPico:
						return "ObvaRo Pico";
					case ObvaRoType.ObvaRoXIp:
						return "ObvaRoX";
					default:
						return RRType.ToString();
				}
			}
		}

		/// <summary>
		/// The device object for this location, or null when there is none; callers then use
		/// ObvaRoX.GetInstance.
		/// </summary>
		public virtual IObvaRo GetObvaRo()
		{
			return null;
		}

		public override string ToString()
		{
			return Name;
		}

		public static bool IsObvaRo3(ObvaRoType type)
		{
			return type == ObvaRoType.UsbSerial;
		}

		public static bool IsObvaRo4(ObvaRoType type)
		{
			return type == ObvaRoType.Ethernet || type == ObvaRoType.IpStreamv4;
		}

		public static bool IsMKIII(ObvaRoType type)
		{
			return type == ObvaRoType.Ethernet;
		}

		public static bool IsMKIV(ObvaRoType type)
		{
			return type == ObvaRoType.IpStreamv4;
		}

		public static bool IsObvaRoPico(ObvaRoType type)
		{
			return type == ObvaRoType.RRPico;
		}

		public static bool IsObvaRoX(ObvaRoType type)
		{
			return type == ObvaRoType.ObvaRoXIp;
		}

		public static bool IsIP(ObvaRoType type)
		{
			return type == ObvaRoType.Ethernet || type == ObvaRoType.IpStreamv4 || type == ObvaRoType.ObvaRoXIp;
		}

		public static bool IsObvaRoX_IP(ObvaRoType type)
		{
			return IsObvaRoX(type) && IsIP(type);
		}

		/// <summary>
		/// True when the MAC address and type describe a network location.
		/// </summary>
		public static bool IsLocationInfo(byte[] mac, ObvaRoType type)
		{
			return mac != null && IsIP(type);
		}
	}

	/// <summary>
	/// Trace switches the hub sets at start-up. The stand-in writes little trace output.
	/// </summary>
	public static class RRTrace
	{
		public static TraceSwitch sdkTraceSwitch = new TraceSwitch("ObvaRoSdk", "ObvaRo SDK tracing");
		public static TraceSwitch asyncOutputTraceSwitch = new TraceSwitch("ObvaRoAsyncOutput", "ObvaRo asynchronous output tracing");
		public static TraceSwitch networkTraceSwitch = new TraceSwitch("ObvaRoNetwork", "ObvaRo network tracing");
		public static TraceSwitch usbTraceSwitch = new TraceSwitch("ObvaRoUsb", "ObvaRo USB tracing");
	}
}
