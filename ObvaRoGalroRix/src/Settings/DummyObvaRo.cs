/*
 * One dummy device entry bound from configuration: its device type, plus its IP and MAC addresses
 * as text.
 */
using ObvaRo.GalroRix.Core.Eval;
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.GalroRix.Settings
{
    public class DummyObvaRo
    {
        public LocationInfo.ObvaRoType RrType { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }

    }
}
