/*
 * A simulated USB-style device that DummyObvaRoPicoLocationInfo creates and fills through an
 * object initializer with location, device info and firmware. Connect and Disconnect toggle a flag
 * and raise ConnStateChanged. IR output enable and disable calls, Blink, output calls and reset
 * return without effect. NetworkInfo is a plain auto-property here and is not linked to the
 * location.
 */
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.Usb.ObvaRoPico;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.IROutput;
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.GalroRix.Core.Eval {
    public class DummyObvaRoPico : IObvaRo4_III {

        /// <summary>
        /// Changed only by Connect and Disconnect; IsConnected reads it.
        /// </summary>
        private bool connected = false;

        public event EventHandler<IROutputChangedEventArgs>? IROutputsChanged;

        public event EventHandler<ConnStateChangedEventArgs>? ConnStateChanged;

        public event EventHandler<SignalEventArgs>? LearningSignalIn;

        public event EventHandler<SignalEventArgs>? RCDetectorSignalIn;

        /// <summary>
        /// Takes no arguments. DeviceInformation, LocationInformation and FirmwareVersion stay null
        /// until the creator's initializer assigns them.
        /// </summary>
        public DummyObvaRoPico() {
        }
        public void Dispose() {
        }

        public void LockRR4() {
        }

        public void ReleaseRR4() {

        }

        /// <summary>
        /// The flag is set before ConnStateChanged fires, so handlers see IsConnected as true.
        /// Repeated calls raise the event again each time.
        /// </summary>
        public void Connect() {
            connected = true;
            ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(ConnectionStatus.Connected));
        }

        /// <summary>
        /// The flag is cleared before the event, so handlers see IsConnected as false.
        /// </summary>
        public void Disconnect() {
            connected = false;
            ConnStateChanged?.Invoke(this, new ConnStateChangedEventArgs(ConnectionStatus.Disconnected));
        }

        public bool IsConnected => connected;

        /// <summary>
        /// Nothing is recorded: EnabledIROutputs is left as it is and IROutputsChanged is not
        /// raised.
        /// </summary>
        public void EnableIROutput(int output, int power) {
            
        }

        public void DisableIROutput(int output) {
            
        }

        public void SetAllIROutputsEnabled(bool onOff) {
            
        }

        /// <summary>
        /// Changes only through direct assignment, never through the enable or disable methods.
        /// </summary>
        public OutputList EnabledIROutputs { get; set; }

        /// <summary>
        /// Get-only and never assigned, so it is always 0.
        /// </summary>
        public int NumIROutputs { get; }

        public DeviceInfo DeviceInformation { get; set; }

        public LocationInfo LocationInformation { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Returns immediately with no visible effect.
        /// </summary>
        public void Blink() {
        }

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

        public void GetModulatedSignal(int timeout) {
            throw new NotImplementedException();
        }

        public void CancelSignalInput() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The packet is discarded and no signal is produced.
        /// </summary>
        public void OutputModulatedSignal(IRPacket outSig) {
        }

        public void OutputModulatedSignal(IRPacket outSig, bool cacheSignalData) {
        }

        public bool RCDetectorEnabled { get; set; }

        public bool RCInputOneShot { get; set; }

        public bool HiSpeedMode { get; set; }

        public void ClearRCSignalInQueue() {
        }

        public void StartTestSignal(double carrierFreq, double dutyCycle) {
            throw new NotImplementedException();
        }

        public void StopTestSignal() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns at once; asyncCallback is never called, so no completion is reported.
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
        /// No state is reset, whatever factory is set to.
        /// </summary>
        public void ResetDevice(bool factory) {
        }

        /// <summary>
        /// Null until assigned. Setting it does not touch LocationInformation.
        /// </summary>
        public NetworkInfo NetworkInfo { get; set; }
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
