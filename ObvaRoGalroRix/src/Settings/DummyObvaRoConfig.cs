namespace ObvaRo.GalroRix.Settings;

/// <summary>
/// Configuration of a single dummy ObvaRo device.
/// </summary>
public class DummyObvaRoConfig
{
    /// <summary>ObvaRo type.</summary>
    public LocationInfo.ObvaRoType RrType { get; set; }

    /// <summary>IP address (for network type) or null (for USB)</summary>
    public string IpAddress { get; set; }

    /// <summary>MAC address (for network type) or null (for USB)</summary>
    public string MacAddress { get; set; }

    /// <summary>Serial number (for USB type) or null (for network)</summary>
    public string SerialNumber { get; set; }

    /// <summary>Firmware version (for USB type) or null (for network)</summary>
    public string Firmware { get; set; }
}
