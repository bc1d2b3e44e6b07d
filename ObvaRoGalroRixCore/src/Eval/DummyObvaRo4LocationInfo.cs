using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.XS;
using System.Net;

namespace ObvaRo.GalroRix.Core.Eval {
    /// <summary>
    /// Network location for a simulated device; holds a DummyObvaRo4 in place of a real network
    /// connection.
    /// </summary>
    public class DummyObvaRo4LocationInfo : ObvaRo4XSLocationInfo {

        public DummyObvaRo4LocationInfo(byte[] macAddress, IPAddress ipAddress, LocationInfo.ObvaRoType rrType, int serialNumber, string firmware) : base(macAddress, ipAddress, rrType) {

            // Builds fixed static network settings around the given IP address, with a /24 mask
            // and the MAC rendered as text.
            DummyObvaRo4 dummyObvaRo = new DummyObvaRo4(new NetworkInfo() {
                IpAddress = ipAddress,
                GatewayAddress = IPAddress.Parse("192.168.1.1"),
                SubnetMask = IPAddress.Parse("255.255.255.0"),
                IpAssignment = NetworkInfo.AddressAssignEnum.STATIC,
                MacAddress = IpUtils.MacAddrBytesToStr(macAddress)
            });
            // Links the device back to this location before it is stored; the NetworkInfo setter
            // depends on that link.
            dummyObvaRo.LocationInformation = this;
            dummyObvaRo.DeviceInformation = new DummyDeviceInfo(serialNumber);
            dummyObvaRo.FirmwareVersion = firmware;
            this.obvaRo = dummyObvaRo;
        }

        public override IObvaRo GetObvaRo() {
            return obvaRo;
        }

        /// <summary>
        /// Called by DummyObvaRo4 when its NetworkInfo changes, keeping the location's address in
        /// step.
        /// </summary>
        public void SetIpAddress(IPAddress ipAddress) {
            this.ipAddress = ipAddress;
        }
    }
}
