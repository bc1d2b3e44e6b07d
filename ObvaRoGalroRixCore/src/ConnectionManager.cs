/*
 * Holds the hub's list of ObvaRo devices behind one lock and answers the device lookups that
 * client commands make. Devices come in from a scan (FindRedRats, which in evaluation mode takes
 * the dummy locations given to the constructor) or by hand (AddObvaRo). Both paths skip any device
 * that IsSameDevice matches, so a rescan never replaces an existing entry, its allowed state or
 * its connection. Lookups go through Find, which returns the first entry matching the command's
 * name, else its MAC, else its IP, optionally limited to ObvaRo4 types. A separate dictionary
 * keeps one AsyncOutputManager per IObvaRo4 and creates it on first request.
 */
using System.Net;
using System.Net.Sockets;
using NLog;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.XS;

namespace ObvaRo.GalroRix.Core
{
	/// <summary>
	/// Keeps every ObvaRo device the hub knows about, found by a scan (in evaluation mode the
	/// dummy units) or added by hand, each with its ConnectionInfo and blocked state.
	/// irnetboxOnly limits a call to ObvaRo4-type devices.
	/// </summary>
	public class ConnectionManager
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly bool evalMode;
		private readonly IList<LocationInfo> dummyRrs;
		/// <summary>
		/// Every read and write of this list takes a lock on the list itself, so callers on
		/// different threads see a consistent list.
		/// </summary>
		private readonly List<ConnectionInfo> redRats = new List<ConnectionInfo>();
		/// <summary>
		/// Guarded by its own lock, separate from redRats. Only GetAsyncOutputManager touches it
		/// and never removes an entry, so a manager outlives disconnects of its device.
		/// </summary>
		private readonly Dictionary<IObvaRo4, AsyncOutputManager> outputManagers = new Dictionary<IObvaRo4, AsyncOutputManager>();

		public ConnectionManager(bool evalMode, IList<LocationInfo> dummyRrs)
		{
			this.evalMode = evalMode;
			this.dummyRrs = dummyRrs;
		}

		public IEnumerable<ConnectionInfo> RedRats
		{
			get
			{
				lock (redRats)
				{
					// Returns a copy taken under the lock, so callers can enumerate it freely
					// while other threads add or remove devices.
					return redRats.ToList();
				}
			}
		}

		/// <summary>
		/// Adds the devices found that are not known yet; known ones keep their state.
		/// </summary>
		public void FindRedRats()
		{
			IEnumerable<LocationInfo> found = evalMode ? dummyRrs : ObvaRoX.FindObvaRos();
			lock (redRats)
			{
				foreach (LocationInfo location in found)
				{
					// A device already present keeps its ConnectionInfo, so its IsAllowed flag and
					// any open connection survive a rescan.
					if (!redRats.Any(r => IsSameDevice(r.LocationInfo, location)))
					{
						redRats.Add(new ConnectionInfo(location));
					}
				}
			}
		}

		public void ForgetRedRats()
		{
			lock (redRats)
			{
				// Only empties the list; unlike RemoveObvaRoByCommand, no Disconnect is called on
				// the dropped entries.
				redRats.Clear();
			}
		}

		public void AllowAllRedRats()
		{
			// Works on a snapshot, so a device added after the copy is taken keeps its current
			// allowed state.
			RedRats.ToList().ForEach(r => r.IsAllowed = true);
		}

		public void BlockAllRedRats()
		{
			RedRats.ToList().ForEach(r => r.IsAllowed = false);
		}

		/// <summary>
		/// Adds a network device that a scan cannot see, by IP, host, or a name taken as host name.
		/// </summary>
		public void AddObvaRo(Command command, bool irnetboxOnly)
		{
			IPAddress ipAddress = command.IpAddress;
			// Host wins over a bare IP for the recorded creation method. When the command has no
			// IP, Name is resolved through DNS, only an IPv4 address is taken, and the entry is
			// recorded as Name-created with the name as its parameter, whatever Host said.
			var method = command.Host != null ? ConnectionInfo.ConnectionCreationMethod.Host : ConnectionInfo.ConnectionCreationMethod.Ip;
			string param = command.Host ?? ipAddress?.ToString();
			if (ipAddress == null)
			{
				ipAddress = Dns.GetHostAddresses(command.Name).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
					?? throw new Exception($"Failed to find an IP address for '{command.Name}'");
				method = ConnectionInfo.ConnectionCreationMethod.Name;
				param = command.Name;
			}
			// Hand-added devices are always typed IpStreamv4, whatever kind of device the command
			// names.
			var location = new ObvaRo4XSLocationInfo(null, ipAddress, LocationInfo.ObvaRoType.IpStreamv4);
			if (method == ConnectionInfo.ConnectionCreationMethod.Name)
			{
				location.Name = command.Name;
			}
			lock (redRats)
			{
				// A duplicate is logged and ignored rather than reported, so the caller still sees
				// success and gets the device list back.
				if (redRats.Any(r => IsSameDevice(r.LocationInfo, location)))
				{
					logger.Info("ObvaRo device at {0} is already known.", ipAddress);
					return;
				}
				redRats.Add(new ConnectionInfo(location, method, param));
			}
			logger.Info("Added ObvaRo device at {0}.", ipAddress);
		}

		public void RemoveObvaRoByCommand(Command command, bool irnetboxOnly)
		{
			ConnectionInfo connInfo = Find(command, irnetboxOnly);
			if (connInfo == null)
			{
				return;
			}
			// Disconnects before the entry leaves the list and outside the lock, so other lookups
			// are not held up while the device disconnects.
			connInfo.Disconnect();
			lock (redRats)
			{
				redRats.Remove(connInfo);
			}
		}

		public void ConnectObvaRo(Command command, bool irnetboxOnly)
		{
			// Failure surfaces as GetObvaRoFailedException; NoSuchDevice is used when no entry
			// matches the command, with irnetboxOnly taken into account.
			ConnectionInfo connInfo = Find(command, irnetboxOnly) ?? throw new GetObvaRoFailedException(GetObvaRoFailedException.ReasonEnum.NoSuchDevice);
			connInfo.GetObvaRo();
		}

		public void Disconnect(Command command, bool irnetboxOnly)
		{
			Find(command, irnetboxOnly)?.Disconnect();
		}

		public bool AllowObvaRoByCommand(Command command, bool irnetboxOnly)
		{
			return SetAllowed(Find(command, irnetboxOnly), true);
		}

		public bool BlockObvaRoByCommand(Command command, bool irnetboxOnly)
		{
			return SetAllowed(Find(command, irnetboxOnly), false);
		}

		private static bool SetAllowed(ConnectionInfo connInfo, bool allowed)
		{
			if (connInfo == null)
			{
				return false;
			}
			connInfo.IsAllowed = allowed;
			return true;
		}

		public bool SetDeviceName(Command command, string newName)
		{
			ConnectionInfo connInfo = Find(command, false);
			if (connInfo == null)
			{
				return false;
			}
			connInfo.LocationInfo.Name = newName;
			return true;
		}

		/// <summary>
		/// The device the command names (name without case, MAC or IP), blocked ones included;
		/// null when none.
		/// </summary>
		public ConnectionInfo GetConnectionInfo(Command command)
		{
			return Find(command, false);
		}

		public Task<bool> SetNetworkConfigAsync(Command command, NetworkInfo networkInfo)
		{
			ConnectionInfo connInfo = Find(command, false);
			// A missing device gives a task that yields false rather than an exception; the device
			// call runs on the thread pool.
			return Task.Run(() => connInfo != null && connInfo.SetNetworkInfo(networkInfo));
		}

		public IEnumerable<ConnectionInfo> GetScannedDevices()
		{
			return RedRats.Where(r => r.CreationMethod == ConnectionInfo.ConnectionCreationMethod.Scan);
		}

		public IEnumerable<ConnectionInfo> GetManuallyAddedDevices()
		{
			return RedRats.Where(r => r.CreationMethod != ConnectionInfo.ConnectionCreationMethod.Scan);
		}

		/// <summary>
		/// One output queue a device.
		/// </summary>
		public AsyncOutputManager GetAsyncOutputManager(IObvaRo4 rr4)
		{
			lock (outputManagers)
			{
				// Lookup and insertion happen under one lock, so two callers asking for the same
				// device always share one manager and its queue.
				if (!outputManagers.TryGetValue(rr4, out AsyncOutputManager manager))
				{
					manager = new AsyncOutputManager(rr4);
					outputManagers.Add(rr4, manager);
				}
				return manager;
			}
		}

		public void ResetByUdpCommand(Command command)
		{
			ConnectionInfo connInfo = Find(command, false);
			ObvaRoX.ResetNetworkInterface(connInfo.LocationInfo);
			logger.Info("Sent network interface reset to ObvaRo with {0}.", command.ObvaRoId);
		}

		public void Close()
		{
			RedRats.ToList().ForEach(r => r.Disconnect());
		}

		private ConnectionInfo Find(Command command, bool irnetboxOnly)
		{
			lock (redRats)
			{
				// The first match in list order wins, so when two devices share a name the
				// earliest added one is returned.
				return redRats.FirstOrDefault(r => (!irnetboxOnly || LocationInfo.IsObvaRo4(r.LocationInfo.RRType)) && HasId(r, command));
			}
		}

		private static bool HasId(ConnectionInfo connInfo, Command command)
		{
			// Identifiers are tried in a fixed order, and a non-empty name decides alone: name
			// "lab" with the MAC of another device finds only the device named "lab", or nothing.
			if (!string.IsNullOrEmpty(command.Name))
			{
				return string.Equals(connInfo.LocationInfo.Name, command.Name, StringComparison.InvariantCultureIgnoreCase);
			}
			if (command.MacAddress != null)
			{
				return connInfo.LocationInfo is ObvaRo4IpLocationInfo ipInfo && ipInfo.MACAddress != null && ipInfo.MACAddress.SequenceEqual(command.MacAddress);
			}
			// Compares against ConnectionInfo.IpAddress, not the location's IPAddress field that
			// IsSameDevice uses.
			return command.IpAddress != null && command.IpAddress.Equals(connInfo.IpAddress);
		}

		private static bool IsSameDevice(LocationInfo known, LocationInfo other)
		{
			if (known == other)
			{
				return true;
			}
			if (!(known is ObvaRo4IpLocationInfo knownIp) || !(other is ObvaRo4IpLocationInfo otherIp))
			{
				return false;
			}
			// MAC decides when both sides have one; otherwise two IP locations match on IPAddress,
			// and non-IP locations match only when they are the same object.
			if (knownIp.MACAddress != null && otherIp.MACAddress != null)
			{
				return knownIp.MACAddress.SequenceEqual(otherIp.MACAddress);
			}
			return knownIp.IPAddress != null && knownIp.IPAddress.Equals(otherIp.IPAddress);
		}
	}
}
