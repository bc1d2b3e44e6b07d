using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.Usb.ObvaRoPico;

namespace ObvaRo.GalroRix.Core.Eval {
    public class DummyObvaRoPicoLocationInfo : ObvaRoPicoLocationInfo {
        private IObvaRo obvaRo;

        /// <summary>
        /// Creates the simulated device once and links it back to this location, so GetObvaRo
        /// always returns the same instance.
        /// </summary>
        public DummyObvaRoPicoLocationInfo(int serialNumber, int deviceNumber, string globalName, string firmware) : base(serialNumber, deviceNumber, globalName) {
            this.obvaRo = new DummyObvaRoPico {
                LocationInformation = this,
                DeviceInformation = new DummyDeviceInfo(serialNumber),
                FirmwareVersion = firmware
            };
        }

        /// <summary>
        /// Returns the simulated device instead of opening a real USB connection.
        /// </summary>
        public override IObvaRo GetObvaRo() {
            return obvaRo;
        }
    }
}
