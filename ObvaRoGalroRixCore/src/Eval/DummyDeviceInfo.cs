/*
 * Simulated device identity that carries only the given serial number.
 */
using ObvaRo.ObvaRo4.StreamIO;

namespace ObvaRo.GalroRix.Core.Eval {
    public class DummyDeviceInfo : DeviceInfo {
        public DummyDeviceInfo(int serialNumber) {
            SerialNumber = serialNumber;
        }
    }
}
