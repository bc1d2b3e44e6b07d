/*
 * Tracks one known device for a hub: how it was found, its address, whether it is allowed, and its
 * live connection state. GetObvaRo connects on first use and caches the device interface under a
 * lock on LocationInfo, subscribing to its connection-state events. Rr4ConnStateChanged copies
 * those events into ConnectionStatus and drops the cache on disconnect, so the next call
 * reconnects. A per-device ConnectionTimer disconnects idle network devices after
 * ConnectionTimeout seconds. Blocking a device disconnects it and makes GetObvaRo and
 * SetNetworkInfo throw.
 */
using NLog;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.ObvaRo4.StreamIO.XS;
using System;
using System.Net;

namespace ObvaRo.GalroRix.Core
{
	public class ConnectionInfo
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// SocketTimeout in seconds. Zero means don't use this property, don't timeout
		/// </summary>
		public static int ConnectionTimeout { get; set; }

		public ConnectionTimer ConnectionTimer { get; }

		/// <summary>
		/// Starts true. When false, GetObvaRo and SetNetworkInfo throw Blocked and ToString shows
		/// BLOCKED.
		/// </summary>
		private bool isAllowed = true;

		public enum ConnectionCreationMethod
		{
			Scan, Name, Mac, Ip, Host
		}

		public ConnectionCreationMethod CreationMethod
		{ get; }

		public string CreationParam
		{ get; }

		public LocationInfo LocationInfo 
		{ get; internal set; }

		/// <summary>
		/// IP Address if LocationInfo is a network ObvaRo, else null
		/// </summary>
		public IPAddress IpAddress 
		{ get; }
		
		/// <summary>
		/// Devices without the IObvaRo4_III interface report a default NetworkInfo. A blocked
		/// device throws through GetObvaRo.
		/// </summary>
		public NetworkInfo GetNetworkInfo()
		{
			if(GetObvaRo() is IObvaRo4_III iObvaRo4_iii)
			{
				return iObvaRo4_iii.NetworkInfo;
			}
			return new NetworkInfo();
		}

		/// <summary>
		/// Returns true only when the new settings were written. Example: DHCP to DHCP returns
		/// false, and STATIC to STATIC with the same IP and gateway returns false. DHCP to STATIC
		/// with the same addresses is written.
		/// </summary>
		public bool SetNetworkInfo(NetworkInfo newNetworkInfo)
		{
			if (!isAllowed)
			{
				throw new GetObvaRoFailedException(GetObvaRoFailedException.ReasonEnum.Blocked);
			}
			IObvaRo3 iObvaRo3 = LocationInfo.GetObvaRo() as IObvaRo3;
			if (iObvaRo3 == null)
			{ // network ObvaRo, use joint interface
				iObvaRo3 = ObvaRoX.GetInstance(LocationInfo);
			}
			IObvaRo4_III iObvaRo4_iii = iObvaRo3 as IObvaRo4_III;
			if (iObvaRo4_iii == null)
			{
				return false;
			}
			var oldNetworkInfo = iObvaRo4_iii.NetworkInfo;

			// If we are currently DHCP and we want DHCP then we don't set it,
			// otherwise it will cause a reset of the device and potentially
			// invalidate all our ConnectionInfo's in the _Hub_ (each Hub has
			// its own list of ConnectionInfo's known about).
			if (oldNetworkInfo.IpAssignment == NetworkInfo.AddressAssignEnum.DHCP &&
				newNetworkInfo.IpAssignment == NetworkInfo.AddressAssignEnum.DHCP)
			{
				return false;
			}
			else if (newNetworkInfo.IpAssignment == NetworkInfo.AddressAssignEnum.STATIC &&
					oldNetworkInfo.IpAddress.Equals(newNetworkInfo.IpAddress) &&
					oldNetworkInfo.GatewayAddress.Equals(newNetworkInfo.GatewayAddress))
			{
				if (oldNetworkInfo.IpAssignment.Equals(newNetworkInfo.IpAssignment))
				{
					return false;
				}
			}
			iObvaRo4_iii.NetworkInfo = newNetworkInfo;
			return true;
		}

		public ConnectionInfo(LocationInfo rrInfo)
			: this(rrInfo, ConnectionCreationMethod.Scan, null)
		{ 

		}

		/// <summary>
		/// Cached interface returned by GetObvaRo. The Disconnected event resets it to null, so a
		/// dropped link is rebuilt on the next call.
		/// </summary>
		private IObvaRo3 connectedObvaro;

		public ConnectionInfo(LocationInfo rrInfo, ConnectionCreationMethod creationMethod, string creationParam)
		{
			LocationInfo = rrInfo ?? throw new ArgumentNullException("rrInfo");
			CreationMethod = creationMethod;
			CreationParam = creationParam;
			ConnectionStatus = ConnectionStatus.Disconnected;
			// ObvaRo3 types count as connected at once and get a zero-timeout timer with no
			// timeout handler. Other types start Disconnected until GetObvaRo connects them.
			if (ObvaRo.LocationInfo.IsObvaRo3(rrInfo.RRType))
			{
				ConnectionStatus = ConnectionStatus.Connected;
				ConnectionTimer = new ConnectionTimer(rrInfo.Name, 0);
				HasNetworkInterface = false;
			}
			else
			{
				ConnectionTimer = new ConnectionTimer(rrInfo.Name, ConnectionTimeout);
				ConnectionTimer.OnConnectionTimeout += OnConnectionTimeout;
				// Pico models have no network interface. IpAddress below stays null for location
				// types that carry no IP address.
				HasNetworkInterface = !ObvaRo.LocationInfo.IsObvaRoPico(rrInfo.RRType);
				if (rrInfo is ObvaRo4XPortLocationInfo rr4XPortInfo)
				{
					IpAddress = rr4XPortInfo.IPAddress;
				}
				else if (rrInfo is ObvaRo4XSLocationInfo rr4XsInfo)
				{
					IpAddress = rr4XsInfo.IPAddress;
				}
				else
				{
					ObvaRoXIpLocationInfo locationInfo = LocationInfo as ObvaRoXIpLocationInfo;
					IpAddress = locationInfo?.IPAddress;
				}
			}
		}
		
		private void OnConnectionTimeout(object state)
		{
			Disconnect();
		}

		public bool HasNetworkInterface
		{ get; set; }

		public ConnectionStatus ConnectionStatus
		{ get; private set; }

		/// <summary>
		/// Is device allowed on the network
		/// </summary>
		public bool IsAllowed
		{
			get { return isAllowed; }
			set 
			{ 
				isAllowed = value;
				if(!isAllowed)
				{
					Disconnect();
				}
			}
		}

		/// <summary>
		/// Any failure is only logged. The finally block stops the timer even when there is no
		/// device interface to disconnect.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				IObvaRo4 rr4 = LocationInfo.GetObvaRo() as IObvaRo4;
				if (rr4 == null)
				{ // network ObvaRo, use joint interface
					rr4 = ObvaRoX.GetInstance(LocationInfo);
				}
				if (rr4 == null) return;
				rr4.Disconnect();
			}
			catch (Exception e)
			{
				logger.Error(e.Message);
			}
			finally
			{
				ConnectionTimer.Stop();
			}
		}

		public void Dispose()
		{
			(LocationInfo?.GetObvaRo() as IDisposable)?.Dispose();
		}

		/// <summary>
		/// Reading FirmwareVersion serves as a live probe, and any exception becomes an error
		/// string rather than propagating. A status not matched below yields an empty string.
		/// </summary>
		public string TestConnection()
		{
			try
			{
				switch (ConnectionStatus)
				{
					case ConnectionStatus.Disconnected:
						return $"Error: Can't test disconnected device {LocationInfo}";
					case ConnectionStatus.Reconnecting:
						return $"{LocationInfo} - {ConnectionStatus}";
					case ConnectionStatus.Connected:
						_ = GetObvaRo().FirmwareVersion;
						return $"Conn OK: {this}";
				}
			}
			catch (Exception e)
			{
				return $"Error: {LocationInfo} not available: {e.Message}";
			}
			return "";
		}
		/// <summary>
		/// The lock makes concurrent callers share one connect attempt and one cached interface.
		/// The handler is attached before Connect so the Connected event is seen. It is detached
		/// again if Connect throws, which surfaces as ConnectionFailed. A successful connect
		/// restarts the idle timer.
		/// </summary>
		public IObvaRo3 GetObvaRo()
		{
			if(!isAllowed)
			{
				throw new GetObvaRoFailedException(GetObvaRoFailedException.ReasonEnum.Blocked);
			}
			lock(LocationInfo) {
				if (connectedObvaro != null)
				{
					return connectedObvaro;
				}
				IObvaRo3 iObvaRo3 = LocationInfo.GetObvaRo() as IObvaRo3;
				if (iObvaRo3 == null)
				{ // for network ObvaRo need to use joint interface
					iObvaRo3 = ObvaRoX.GetInstance(LocationInfo);
				}
				IObvaRo4 iObvaRo4 = iObvaRo3 as IObvaRo4;
				if (iObvaRo4 != null && !iObvaRo4.IsConnected)
				{
					iObvaRo4.ConnStateChanged += Rr4ConnStateChanged;
					try
					{
						iObvaRo4.Connect();
						ConnectionTimer.Reset();
					}
					catch (Exception e)
					{
						iObvaRo4.ConnStateChanged -= Rr4ConnStateChanged;
						throw new GetObvaRoFailedException(e, GetObvaRoFailedException.ReasonEnum.ConnectionFailed);
					}
				}
				connectedObvaro = iObvaRo3;
				return connectedObvaro;
			}
		}

		/// <summary>
		/// Ignores events of other types. On Disconnected it also unsubscribes, matching the
		/// subscription GetObvaRo adds on each reconnect.
		/// </summary>
		private void Rr4ConnStateChanged(object sender, EventArgs e)
		{
			if (!(e is ConnStateChangedEventArgs connEvent) || ! (sender is IObvaRo4 rr4))
			{
				return;
			}
			ConnectionStatus = connEvent.ConnectionState;
			LocationInfo locationInfo = rr4.LocationInformation;
			IPAddress ipAddress;
			if (locationInfo is ObvaRo4XPortLocationInfo rr4xpInfo)
			{
				ipAddress = rr4xpInfo.IPAddress;
			}
			else if(locationInfo is ObvaRo4XSLocationInfo rr4xsInfo)
			{
				ipAddress = rr4xsInfo.IPAddress;
			}
			else
			{ // for network ObvaRo need to use joint interface
				ipAddress = (rr4.LocationInformation as ObvaRoXIpLocationInfo)?.IPAddress;
			}

			string deviceIdStr = ipAddress != null ? $"'{rr4.LocationInformation.Name}' at IP {ipAddress}" : $"'{rr4.LocationInformation.Name}'";
			switch (connEvent.ConnectionState)
			{
				case ConnectionStatus.Connected:
					logger.Warn("Connected to ObvaRo {0}", deviceIdStr);
					break;
				case ConnectionStatus.Disconnected:
					logger.Warn("Disconnected from ObvaRo {0}", deviceIdStr);
					// This needed when connection gets dropped...
					connectedObvaro = null;
					rr4.ConnStateChanged -= Rr4ConnStateChanged;
					break;
				case ConnectionStatus.Reconnecting:
					logger.Warn("Attempting to reconnect to ObvaRo {0}", deviceIdStr);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Example: an allowed, connected device with 30 seconds left ends with "[Connected,
		/// timeout in 30s]". IP-located devices also show their MAC and IP.
		/// </summary>
		public override string ToString()
		{
			string connStr;
			if (!isAllowed)
			{
				connStr = "BLOCKED";
			}
			else
			{
				connStr = ConnectionStatus.ToString();
				if (ConnectionTimer.RemainingTime > 0)
				{
					connStr = $"{connStr}, timeout in {ConnectionTimer.RemainingTime}s";
				}
			}
			if (LocationInfo is ObvaRo4IpLocationInfo locationInfo)
			{
				return $"{locationInfo} ({IpUtils.MacAddrBytesToStr(locationInfo.MACAddress)}) at {locationInfo.IPAddress} [{connStr}]";
			}
			else
			{
				return $"{LocationInfo} [{connStr}]";
			}
		}
	}
}
