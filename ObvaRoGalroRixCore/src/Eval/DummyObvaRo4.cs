/*
 * A simulated network device that answers the device interface without any hardware. Connection
 * state is just a flag that Connect and Disconnect flip, and each of them raises ConnStateChanged.
 * Signal input, signal output and reset calls return without doing anything, and most settings are
 * plain auto-properties that keep whatever is assigned. DummyObvaRo4LocationInfo builds this
 * object with a NetworkInfo and then sets LocationInformation to itself, so the NetworkInfo setter
 * can later keep the location's IP address in step.
 */
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.IROutput;

namespace ObvaRo.GalroRix.Core.Eval {
    public class DummyObvaRo4 : IObvaRo4_III {

        public event EventHandler<SignalEventArgs>? LearningSignalIn;

        public event EventHandler<SignalEventArgs>? RCDetectorSignalIn;

        public event EventHandler<IROutputChangedEventArgs>? IROutputsChanged;

        public event EventHandler<ConnStateChangedEventArgs>? ConnStateChanged;

        /// <summary>
        /// Changed only by Connect and Disconnect; IsConnected reads it directly.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// Filled by the constructor without touching LocationInformation; only the NetworkInfo
        /// setter also updates the location's address.
        /// </summary>
        private NetworkInfo networkInfo;
        public DummyObvaRo4(NetworkInfo networkInfo) {
            this.networkInfo = networkInfo;
        }

        /// <summary>
        /// Holds no resources, so this neither disconnects nor raises ConnStateChanged.
        /// </summary>
        public void Dispose() {
        }

        /// <summary>
        /// LockRR4 and ReleaseRR4 do nothing, so concurrent callers are not kept apart.
        /// </summary>
        public void LockRR4() {
        }

        public void ReleaseRR4() {
        }

        /// <summary>
        /// The flag is set before the event fires, so handlers that read IsConnected already see
        /// true. There is no check for an existing connection, so calling this twice raises the
        /// event twice.
        /// </summary>
        public void Connect() {
            connected = true;
            ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(ConnectionStatus.Connected));
        }

        /// <summary>
        /// The flag is cleared before the event fires, so handlers see IsConnected as false.
        /// </summary>
        public void Disconnect() {
            connected = false;
            ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(ConnectionStatus.Disconnected));
        }

        public bool IsConnected => connected;
        /// <summary>
        /// The setter also pushes the new IP address into the location info so both report the same
        /// address. It casts LocationInformation to DummyObvaRo4LocationInfo, so it throws if that
        /// is unset or another type.
        /// </summary>
        public NetworkInfo NetworkInfo {
            get { return networkInfo; }
            set {
                networkInfo = value;
                DummyObvaRo4LocationInfo dummyInfo = (DummyObvaRo4LocationInfo)LocationInformation;
                dummyInfo.SetIpAddress(networkInfo.IpAddress);
            }
        }

        public void EnableIROutput(int output, int power) {
            throw new NotImplementedException();
        }

        public void DisableIROutput(int output) {
            throw new NotImplementedException();
        }

        public void SetAllIROutputsEnabled(bool onOff) {
            throw new NotImplementedException();
        }

        public OutputList EnabledIROutputs { get; set; }

        /// <summary>
        /// Get-only with no initializer, so it is always 0.
        /// </summary>
        public int NumIROutputs { get; }

        public DeviceInfo DeviceInformation { get; set; }

        public LocationInfo LocationInformation { get; set; }

        public string FirmwareVersion { get; set; }

        public void Blink() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get-only and never assigned, so it stays null.
        /// </summary>
        public ISignalDataMarshaller SignalDataMarshaller { get; }

        public int MaxNumLengths { get; set; }

        public int SignalMemorySize { get; set; }

        public double MinPauseSize { get; set; }

        public double EndOfSignalTimeout { get; set; }

        public int LengthMeasurementDelta { get; set; }
        public int ModFreqPeriodsToMeasure { get; set; }

        public double LengthToMilliSec(uint length) {
            throw new NotImplementedException();
        }

        public uint MilliSecToLength(double millis) {
            throw new NotImplementedException();
        }

        public ushort ModFreqToVal(double modFreq) {
            throw new NotImplementedException();
        }

        public void GetKeyboardModulatedSignal(int timeout) {
            throw new NotImplementedException();
        }

        public void GetIrDaPacket(int timeout) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns at once without raising LearningSignalIn, so nothing arrives for a caller that
        /// waits on that event.
        /// </summary>
        public void GetModulatedSignal(int timeout) {
        }

        public void CancelSignalInput() {
        }

        /// <summary>
        /// The packet is accepted and dropped; no IR is sent.
        /// </summary>
        public void OutputModulatedSignal(IRPacket outSig) {
        }

        /// <summary>
        /// The cacheSignalData flag has no effect, and nothing is cached.
        /// </summary>
        public void OutputModulatedSignal(IRPacket outSig, bool cacheSignalData) {
        }

        public bool RCDetectorEnabled { get; set; }

        public bool RCInputOneShot { get; set; }

        public bool HiSpeedMode { get; set; }

        /// <summary>
        /// No queue is kept, so there is nothing to clear.
        /// </summary>
        public void ClearRCSignalInQueue() {
        }

        public void StartTestSignal(double carrierFreq, double dutyCycle) {
            throw new NotImplementedException();
        }

        public void StopTestSignal() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns at once; asyncCallback is never called and state is not kept.
        /// </summary>
        public void OutputIRPacketAsync(IRPacket irPacket, OutputList outputs, object? state, IROutputAsyncCallback? asyncCallback) {
        }

        public void OutputIRPacketAsync(IRPacket irPacket, OutputList outputs, int postSignalDelay, object? state, IROutputAsyncCallback? asyncCallback) {
        }

        /// <summary>
        /// Get-only and never assigned, so it stays null.
        /// </summary>
        public AsyncOutputManager AsyncOutputManager { get; }

        /// <summary>
        /// Does nothing whether factory is true or false; stored properties keep their values.
        /// </summary>
        public void ResetDevice(bool factory) {
        }
        public void StartContinuousIrOutput(IRPacket irPacket, OutputList outputs) {
            throw new NotImplementedException();
        }

        public void StopContinuousIrOutput(int[] outputs) {
            throw new NotImplementedException();
        }

        public void StopContinuousIrOutput(int output) {
            throw new NotImplementedException();
        }
    }
}
