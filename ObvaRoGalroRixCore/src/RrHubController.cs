/*
 * Runs the hub. Start builds the ConnectionManager, optionally scans for devices, starts the TCP
 * CommandSource and then replays a config file through the same command path. Each incoming
 * Command reaches HandleCommand, which sends hub queries (device management, signal datasets,
 * config save and load) and hardware queries (type, firmware, serial number, resets) to their
 * handlers, and anything else to TransmitSignal. Failures are logged and turned into ReturnMessage
 * replies instead of being thrown. TransmitSignal builds a signal from raw data, JSON or the
 * SignalDbService, then sends it either at once with output selection or through a per-device
 * async queue that replies later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.IO;
using System.Text.Json;
using NLog;
using ObvaRo;
using ObvaRo.AvDeviceDb;
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.Util;
using ObvaRo.Util.Serialization;

namespace ObvaRo.GalroRix.Core
{
    /// <summary>
    /// Create it with the constructor, assign SignalService (and, if wanted, SocketPort,
    /// NumberConnections and AppInfo), then call Start; Stop closes the listener and every device
    /// connection.
    /// </summary>
    public class RrHubController
    {
        /// <summary>
        /// ResetNicAsync waits this long before reconnecting to a device whose network interface
        /// was reset.
        /// </summary>
        public const int RESTART_DELAY = 8; //seconds
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Handed to CommandSource.StartListening when InitComms starts the listener.
        /// </summary>
        public event EventHandler StartupComplete;
        public SignalDbService SignalService{ get; set; }
        public static Version Version => Assembly.GetExecutingAssembly().GetName().Version;
        public void Start(string configFile, bool noObvaRoScan)
        {
            // SignalService must be assigned before Start, because it is read here without a null
            // check.
            if(!SignalService.HaveSignalData){
                logger.Warn("Signal DB data has not been set.");
            }
            // ConnectionManager exists only from here on; RedRats and every command handler
            // dereference it.
            ConnectionManager = new ConnectionManager(evalMode, dummyRrs);
            if(!noObvaRoScan){
                FindRedRats();
            }
            // InitComms must run before LoadConfig, because config lines are replayed through
            // commandSource.ProcessMessage.
            InitComms();
            if(String.IsNullOrEmpty(configFile)){
                return;
            }
            logger.Info("Loading configuration from "+configFile);
            // Whatever LoadConfig returns, OK or a read error, is only logged at debug level, so
            // Start does not fail on a bad or missing file.
            ReturnMessage config = LoadConfig(configFile);
            if(config!=null){
                logger.Debug(config.Message);
            }
        }

        public string AppInfo{ get; set; }
        
        /// <summary>
        /// Read by InitComms, so changes must be made before Start; the constructor sets 40000.
        /// </summary>
        public int SocketPort{ get; set; }
        
        public int NumberConnections{ get; set; }
        
        public IEnumerable<ConnectionInfo> RedRats => ConnectionManager.RedRats;
        
        public ConnectionManager ConnectionManager{ get; private set; }

        public void FindRedRats()
        {

            logger.Info("Searching for ObvaRo devices... ");
            ConnectionManager.FindRedRats();

            // Lists every known device after the scan, including ones added by hand or found by an
            // earlier scan.
            List<ConnectionInfo> redrats = ConnectionManager.RedRats.ToList();
            if(redrats.Any()){
                logger.Info("Found the following ObvaRo devices:");
                foreach (ConnectionInfo ri in redrats){
                    logger.Info($" >> {ri}");
                }
                logger.Info("");
                return;
            }
            logger.Warn("Failed to locate any ObvaRo hardware.");
        }

        public void InitComms()
        {
            //Setup the command source
            commandSource = new CommandSource(SocketPort, NumberConnections);
            //set what function to call when a new command arrives. 
            commandSource.NewCommand += this.HandleCommand;
            //Create the listening socket, and start listening for TCP connnections from clients.
            Task.Run(()=>commandSource.StartListening(StartupComplete));
        }
        
        //***********************************************************
        //The function that handles incoming commands from clients. 
        //Given a Command, it will either find and return requested 
        //information or output a ModulatedSignal through one or 
        //more senders on a ObvaRo
        //***********************************************************
        private ReturnMessage HandleCommand(Command command)
        {
            try{
                if(command.IsQuery){
                    // Any exception from the handlers becomes an error message here, so exceptions
                    // do not escape to CommandSource.
                    return command.IsHubQuery ? HandleHubQuery(command) : HandleHardwareQuery(command);
                }
                return TransmitSignal(command);
            }
            catch (Exception ex){
                return RaiseError(ex);
            }
        }
        
        private ReturnMessage HandleHubQuery(Command command)
        {
            // Matching ignores case and surrounding spaces, so " List RedRats " works; the error
            // text for an unknown query echoes the query as sent.
            string hubQuery = command.HubQuery.ToLower().Trim();
            switch (hubQuery){

                case "hub version":
                    return new ReturnMessage(AppInfo);
                
                //-----------
                //Manage devices.
                //-----------
                case "list redrats":
                    // The first argument limits the list to ObvaRo4 devices, the second to devices
                    // whose status is Connected.
                    return ListDevices(false, false);
                
                case "list irnetboxes":
                    return ListDevices(true, false);
                
                case "list connections":
                    return ListDevices(false, true);
                
                case "test connections":
                    return TestConnections();
                
                case "add obvaro":
                    return AddObvaRo(command, false);
                
                case "add irnetbox":
                    return AddObvaRo(command, true);
                
                case "connect obvaro":
                    return ConnectObvaRo(command, false);
                
                case "connect irnetbox":
                    return ConnectObvaRo(command, true);

                case "disconnect obvaro":
                    return DisconnectObvaRo(command, false);
                
                case "disconnect irnetbox":
                    return DisconnectObvaRo(command, true);

                case "remove obvaro":
                    return RemoveObvaRo(command, false);
                
                case "remove irnetbox":
                    return RemoveObvaRo(command, true);
                
                // The whitelist and blacklist spellings are aliases; both bulk forms reply with
                // the full device list so the client sees the new states.
                case "whitelist all redrats":
                case "allow all redrats":
                    ConnectionManager.AllowAllRedRats();
                    return ListDevices(false, false);

                case "blacklist all redrats":
                case "block all redrats":
                    ConnectionManager.BlockAllRedRats();
                    return ListDevices(false, false);
                
                case "whitelist obvaro":
                case "allow obvaro":
                    return AllowObvaRo(command, false);

                case "whitelist irnetbox":
                case "allow irnetbox":
                    return AllowObvaRo(command, true);

                case "blacklist obvaro":
                case "block obvaro":
                    return BlockObvaRo(command, false);

                case "blacklist irnetbox":
                case "block irnetbox":
                    return BlockObvaRo(command, true);
                
                // A rescan only adds unseen devices; existing entries keep their allowed state.
                case "find redrats":
                    ConnectionManager.FindRedRats();
                    return ListDevices(false, false);
                    
                case "forget redrats":
                    // Only the list is cleared; no Disconnect is called on the dropped entries.
                    ConnectionManager.ForgetRedRats();
                    return okMessage;
                
                //-----------
                //Manage signals
                //-----------
                case "add ir-file":
                     if(String.IsNullOrEmpty(command.File)){
                        return RaiseError("Missing file parameter");
                    }
                    // add ir-file merges into the current signal data, while load ir-file passes
                    // true and replaces it.
                    return LoadIrFile(command.File, false);

                case "load ir-file":
                     if(String.IsNullOrEmpty(command.File)){
                        return RaiseError("Missing file parameter");
                    }
                    return LoadIrFile(command.File, true);
                    
                case "list datasets":
                    ReturnMessage srList = ReturnMessage.BeginMultilineMessage();
                    foreach (string device in SignalService.GetDeviceNames()){
                        srList.AddLine(device);
                    }
                    return srList.EndMultilineMessage();

                case "list signals in dataset":
                    if(String.IsNullOrEmpty(command.DatasetName)){
                        return RaiseError("Missing dataset name (dataset parameter)");
                    }
                    IList<string> signalNames = SignalService.GetSignalNamesInDevice(command.DatasetName);
                    // Null means the dataset name is unknown; a known dataset with no signals
                    // gives an empty multiline reply.
                    if(signalNames==null){
                        return RaiseError($"Failed to find dataset '{command.DatasetName}'.");
                    }
                    ReturnMessage signalsMsg = ReturnMessage.BeginMultilineMessage();
                    foreach (string signalName in signalNames){
                        signalsMsg.AddLine(signalName);
                    }
                    signalsMsg.EndMultilineMessage();
                    return signalsMsg;
                
                //-----------
                //Manage config
                //-----------
                case "save config":
                     if(String.IsNullOrEmpty(command.File)){
                        return RaiseError("Missing file parameter");
                    }
                    try{
                        // GenerateConfig is lazy, so the device lists are read while the file is
                        // written; any write failure becomes an error reply.
                        File.WriteAllLines(command.File, GenerateConfig());
                    }
                    catch(Exception ex){
                        return RaiseError($"Failed to write config to {command.File}. {ex.Message}");
                    }
                    logger.Debug("Configuration save to file '{0}'.", command.File);
                    return okMessage;
                
                case "load config":
                     if(String.IsNullOrEmpty(command.File)){
                        return RaiseError("Missing file parameter");
                    }
                    return LoadConfig(command.File);
                
                default:
                   return RaiseError($"Failed to interpret hub query '{command.HubQuery}'");
            }
        }

        private ReturnMessage AddObvaRo(Command command, bool irnetboxOnly)
        {
            // A MAC alone is rejected, because ConnectionManager.AddObvaRo builds the location
            // from the IP or by resolving the name.
            if(command.IpAddress==null && command.Name==null){
                return RaiseError("Require name, IP or hostname to add obvaro");
            }
            ConnectionManager.AddObvaRo(command, irnetboxOnly);
            return ListDevices(irnetboxOnly, false);
        }

        public ReturnMessage RemoveObvaRo(Command command, bool irnetboxOnly)
        {
            // A device that is not found is ignored without error, and the unchanged list is
            // returned.
            if(!command.HaveUnambiguousId){
                return RaiseError(missingDeviceIdMessage);
            }
            ConnectionManager.RemoveObvaRoByCommand(command, irnetboxOnly);
            return ListDevices(irnetboxOnly, false);
        }

        private ReturnMessage ConnectObvaRo(Command command, bool irnetboxOnly)
        {
            if(command.IpAddress==null && command.Name==null && command.MacAddress==null){
                return RaiseError("Require name, MAC, IP or hostname to connect to obvaro");
            }
            try{
                ConnectionManager.ConnectObvaRo(command, irnetboxOnly);
            }
            catch (GetObvaRoFailedException reason){
                // Maps the failure reason (not found, blocked, refused or other connection
                // failure) to a message; other exceptions go up to HandleCommand.
                return RaiseError(command, reason);
            }
            return okMessage;
        }

        private ReturnMessage DisconnectObvaRo(Command command, bool irnetboxOnly)
        {
            if(command.IpAddress==null && command.Name==null && command.MacAddress==null){
                return RaiseError("Require name, MAC, IP or hostname to disconnect from obvaro");
            }
            // The reply is OK even when no device matches.
            ConnectionManager.Disconnect(command, irnetboxOnly);
            return okMessage;
        }

        public ReturnMessage AllowObvaRo(Command command, bool irnetboxOnly)
        {
            if(!command.HaveUnambiguousId){
                return RaiseError(missingDeviceIdMessage);
            }
            string devName = irnetboxOnly ? "irNetBox" : "ObvaRo device";
            // False means no device matched the identifier, with irnetboxOnly taken into account.
            if(!ConnectionManager.AllowObvaRoByCommand(command, irnetboxOnly)){
                return RaiseError($"Failed to find {devName} with {command.ObvaRoId}");
            }
            return ListDevices(irnetboxOnly, false);
        }
        
        public ReturnMessage BlockObvaRo(Command command, bool irnetboxOnly)
        {
            if(!command.HaveUnambiguousId){
                return RaiseError(missingDeviceIdMessage);
            }
            string devName = irnetboxOnly ? "irNetBox" : "ObvaRo device";
            if(!ConnectionManager.BlockObvaRoByCommand(command, irnetboxOnly)){
                return RaiseError($"Failed to find {devName} with {command.ObvaRoId}");
            }
            return ListDevices(irnetboxOnly, false);
        }

        public ReturnMessage SetName(Command command, string newName)
        {
            if(!command.HaveUnambiguousId){
                return RaiseError(missingDeviceIdMessage);
            }
            if(!ConnectionManager.SetDeviceName(command, newName)){
                return RaiseError("Failed to set name to " + newName);
            }
            return okMessage;
        }

        public async Task<ReturnMessage> SetNetworkConfigAsync(Command command, NetworkInfo networkInfo)
        {
            if(!command.HaveUnambiguousId){
                return RaiseError(missingDeviceIdMessage);
            }
            // An unknown device gets a plain reply, which is not logged as an error.
            if(ConnectionManager.GetConnectionInfo(command)==null){
                return new ReturnMessage($"Don't know about ObvaRo device '{command.ObvaRoId}'");
            }
            if(!(await ConnectionManager.SetNetworkConfigAsync(command, networkInfo))){
                return RaiseError($"Failed to set network configuration for device '{command.ObvaRoId}'");
            }
            // A scan follows a successful change; scans only add unseen devices, so the existing
            // entry is kept.
            await Task.Run(() => FindRedRats());
            return okMessage;
        }

        /// <summary>
        /// Writes lines in the hubQuery syntax that LoadConfig replays. Hand-added devices are
        /// re-added, plus a block line if blocked; scanned devices get only a block line and rely
        /// on a startup scan to appear again.
        /// </summary>
        private IEnumerable<string> GenerateConfig()
        {
            yield return "# GalroRix configuration file";
            yield return $"# Generated at {DateTime.Now}";

            IEnumerable<ConnectionInfo> distantRedRats = ConnectionManager.GetManuallyAddedDevices();
            IEnumerable<ConnectionInfo> scannedDevices = ConnectionManager.GetScannedDevices();

            foreach (ConnectionInfo device in distantRedRats){
                string id = GetDeviceIdentifier(device);
                yield return $"hubQuery=\"add obvaro\" {id}";
                if(!device.IsAllowed){
                    yield return $"hubQuery=\"block obvaro\" {id}";
                }
            }

            foreach (ConnectionInfo device in scannedDevices.Where(d=>!d.IsAllowed)){
                string id = GetDeviceIdentifier(device);
                yield return $"hubQuery=\"block obvaro\" {id}";
            }
        }

        private static string GetDeviceIdentifier(ConnectionInfo device)
        {
            //MK-IV red rats use IP to identify and MK-III
            //use names to identify so have to handle this case below.
            if(LocationInfo.IsObvaRo4(device.LocationInfo.RRType) 
                || (LocationInfo.IsObvaRoX(device.LocationInfo.RRType) && LocationInfo.IsIP(device.LocationInfo.RRType))){
                // For example, an ObvaRo4 device gives ip="<its address>"; a type outside both
                // tests gives name="<its name>".
                return $"ip=\"{device.IpAddress}\"";
            }
            return $"name=\"{device.LocationInfo.Name}\"";
        }

        private ReturnMessage LoadConfig(string file)
        {

            IEnumerable<string> interpretedLines;
            try{
                // ToList reads the whole source at once, so a read failure is caught here before
                // any line runs.
                interpretedLines = IO.ReadFileOrUrl(file).ToList();
            }
            catch(Exception ex){
                return RaiseError($"Failed to read config from {file}. {ex.Message}");
            }

            var sb = new StringBuilder("\nConfiguration:\n");
            // A line is skipped only when it starts with "#" at its very first character or is
            // blank; an indented "#" line would be executed.
            var toShow = interpretedLines.Where(c => !c.StartsWith("#") && !string.IsNullOrWhiteSpace(c));
            foreach (string txt in toShow)
            {
                sb.Append($" > {txt}\n");
            }
            logger.Debug(sb);

            var commandLines = interpretedLines.Where(c => !c.StartsWith("#") && !string.IsNullOrWhiteSpace(c));
            foreach (string txt in commandLines)
            {
                // Each line goes to commandSource.ProcessMessage with null as the second argument,
                // and its return value is ignored, so LoadConfig reports OK even if some lines
                // fail.
                commandSource.ProcessMessage(txt, null);
            }
            return okMessage;
        }
        
        private ReturnMessage LoadIrFile(string file, bool clearCurrentData)
        {
            try{
                SignalService.LoadSignalsFromFile(file, clearCurrentData);
                return okMessage;
            }
            catch(Exception ex){
                return RaiseError(ex.Message);
            }
        }

        protected ReturnMessage ListDevices(bool irnetboxOnly, bool connectedOnly)
        {
            // The "no devices" reply depends on the full list only; if the filters then remove
            // everything, an empty multiline message is sent instead.
            List<ConnectionInfo> redrats = ConnectionManager.RedRats.ToList();
            if(!redrats.Any()){
                return new ReturnMessage("No ObvaRo devices available");
            }
            if(irnetboxOnly){
                redrats = redrats.Where(r => LocationInfo.IsObvaRo4(r.LocationInfo.RRType)).ToList();
            }
            if(connectedOnly){
                redrats = redrats.Where(r => r.ConnectionStatus == ConnectionStatus.Connected).ToList();
            }
            ReturnMessage srList = ReturnMessage.BeginMultilineMessage();
            foreach (ConnectionInfo ri in redrats){
                srList.AddLine(ri.ToString());
            }
            return srList.EndMultilineMessage();
        }

        protected ReturnMessage TestConnections()
        {
            List<ConnectionInfo> redrats = ConnectionManager.RedRats.ToList();
            if(!redrats.Any()){
                return new ReturnMessage("No ObvaRo devices available");
            }
            // Devices with DistantNetwork status are skipped and do not appear in the output at
            // all.
            List<ConnectionInfo> toTest  = redrats.Where(r => r.ConnectionStatus != ConnectionStatus.DistantNetwork).ToList();
            ReturnMessage srList = ReturnMessage.BeginMultilineMessage();
            foreach (ConnectionInfo ri in toTest){
                srList.AddLine(ri.TestConnection());
            }
            return srList.EndMultilineMessage();
        }

        //***********************************************************
        //Given a Command to interrogate a physical ObvaRo, finds the 
        //appropriate ObvaRo on the local network and performs the 
        //desired query. Any thrown exception results in a string being 
        //returned to the client stating there was an error.
        //***********************************************************
        public ReturnMessage HandleHardwareQuery(Command command)
        {
            ConnectionInfo rrConnInfo;
            try{
                string query = command.HardwareQuery.ToLower();
                rrConnInfo = ConnectionManager.GetConnectionInfo(command);
                if(rrConnInfo==null){
                    return new ReturnMessage($"Don't know about ObvaRo device '{command.ObvaRoId}'");
                }
                LocationInfo.ObvaRoType type = rrConnInfo.LocationInfo.RRType;
                
                if(query=="reset nic"){
                    // ResetNicAsync runs on the thread pool and is waited on, so after a reset
                    // this handler blocks for at least RESTART_DELAY seconds.
                    Task<ReturnMessage> t = Task.Run(async () => await ResetNicAsync(command, rrConnInfo.LocationInfo));
                    t.Wait();
                    return t.Result;
                }
                // The hardware type comes from the stored location, so it is answered without
                // connecting.
                if(query=="hardware type"){
                    return new ReturnMessage(type.ToString());
                }
                
                ConnectionInfo ci = ConnectionManager.GetConnectionInfo(command);
                if(ci==null){
                    throw new Exception("No ObvaRo found with " + command.ObvaRoId + ".");
                }
                // Connecting can throw GetObvaRoFailedException, for example when the device is
                // blocked; that is handled below.
                IObvaRo3 rr = ci.GetObvaRo();
                if(query=="firmware version"){
                    return new ReturnMessage(rr.FirmwareVersion);
                }
                if(query=="serial number"){
                    return new ReturnMessage(rr.DeviceInformation.SerialNumber.ToString());
                }
                if(query=="reset"){
                    if(rr is not IObvaRo4_III rr4_III){
                        return new ReturnMessage("Unable to reset this type of hardware: " + rr.DeviceInformation.ProductName);
                    }
                    rr4_III.ResetDevice(false);
                    ConnectionManager.Disconnect(command, false); //because the obvaro is about to dematerialize and drop out of the network.
                    return okMessage;
                }
               return RaiseError("Failed to interpret device query " + command.HardwareQuery);
            }
            catch (GetObvaRoFailedException ex){
                // Only connection failures are mapped here; other exceptions go up to
                // HandleCommand, which replies with their message.
                return RaiseError(command, ex);
            }
        }
        
        //***********************************************************
        //Simple command to do IR transmission
        //***********************************************************
        public ReturnMessage TransmitSignal(Command command)
        {
            try{
                //Find the ObvaRo
                ConnectionInfo ci = ConnectionManager.GetConnectionInfo(command);
                if(ci==null){
                    throw new Exception("No ObvaRo found with " + command.ObvaRoId + ".");
                }
                // Connecting first means a blocked or unreachable device fails before any signal
                // is built.
                IObvaRo3 rr = ci.GetObvaRo();
                LocationInfo.ObvaRoType rrType = rr.LocationInformation.RRType;
                
                IRPacket signal;
                
                //
                //Decide what signal to use
                //
                if(!String.IsNullOrEmpty(command.Data)){ 
                    // Raw data wins over JsonData, which wins over a named signal from a dataset;
                    // MaxLengths defaults to 16 when absent.
                    signal = ObvaRo4XPort.DataBlockToModulatedSignal(command.Data, command.MaxLengths??16);
                }
                else if(!String.IsNullOrEmpty(command.JsonData)){ 
                    signal = Serializer.IrPacketFromJson(command.JsonData);
                }
                else{
                    // The dataset is checked before the signal so the two failure cases give
                    // different messages.
                    if (!SignalService.HaveDevice(command.DatasetName)){
                        return RaiseError("Failed to find dataset '"+command.DatasetName+"'.");
                    }
                    signal = SignalService.GetSignal(command.DatasetName, command.SignalName);
                    if(signal==null){
                        return RaiseError("Failed to find signal '"+command.SignalName+"'.");
                    }
                }
                
                //Adjust the signal depending on how many repeats or how long it must last for.
                if(command.RepeatCount>0 && command.RepeatDuration>0){
                    // Giving both is rejected; the exception reaches the generic catch below and
                    // is answered as "FAILED. " plus the message.
                    throw new Exception("Only one of 'repeats' or 'duration' should be given.");
                }
                if(command.RepeatCount>0){
                    // A count or duration of zero or less leaves the signal as built.
                    signal = ModulatedSignal.CreateSignalOfRepeatCount(signal, command.RepeatCount);
                }
                else if(command.RepeatDuration>0){ //Duration is in milliseconds
                    signal = ModulatedSignal.CreateSignalOfDuration(signal, command.RepeatDuration);
                }
                
                //Change the time, the ObvaRo was last used.
                //The purpose of this is to make sure we don't close a connection
                //to the obvaro while the other application might still be using it.
                ci.ConnectionTimer.Reset();
                
                //
                //Transmit if not in eval mode.
                //
                if(evalMode){
                    // In evaluation mode the signal is still built and the timer reset, but
                    // nothing is sent and no outputs are required.
                    return okMessage;
                }
                if(LocationInfo.IsObvaRo4(rrType)){
                    if(command.Outputs==null || command.Outputs.Length==0){
                        return RaiseError("No outputs specified (output)");
                    }
                    
                    // MK-III and MK-IV units use the per-device async queue, which replies later
                    // and returns null here; other ObvaRo4 types send at once under the device
                    // lock.
                    return LocationInfo.IsMKIII(rrType) || LocationInfo.IsMKIV(rrType) ? 
                            OutputSignalAsync(rr as IObvaRo4_III, command, signal) : 
                            OutputSignalSync(rr as IObvaRo4, command, signal);
                }

                if(LocationInfo.IsObvaRo3(rrType) || LocationInfo.IsObvaRoX(rrType)){

                    if (LocationInfo.IsObvaRoX(rrType) && command.Outputs!=null && command.Outputs.Length!=0){ 
                        //Handle the MK-V devices which have both RR3 and RR4 interfaces
                        return OutputSignalAsync(rr as IObvaRo4_III, command, signal);
                    }
                    
                    // Without outputs, an ObvaRoX device uses its plain ObvaRo3-style output.
                    rr.OutputModulatedSignal(signal);
                    return okMessage;
                }
                
                if(LocationInfo.IsObvaRoPico(rrType)){
                    rr.OutputModulatedSignal(signal);
                    return okMessage;
                }
                return new ReturnMessage("Unknown ObvaRo type " + rrType);
            }
            catch (GetObvaRoFailedException reason){
                return RaiseError(command, reason);
            }
            catch(Exception ex){
                // Any other failure, such as bad JSON or both repeat options, is answered with
                // "FAILED. " and the exception message.
                return RaiseError("FAILED. " + ex.Message);
            }
        }

        private ReturnMessage OutputSignalSync(IObvaRo4 rr4, Command command, IRPacket signal)
        {
            // The lock covers disabling all outputs, enabling the requested list and sending, so
            // another thread cannot change the enabled outputs in between; finally releases it
            // even if the send throws.
            rr4.LockRR4();
            try{
                rr4.SetAllIROutputsEnabled(false);
                var opList = new OutputList();
                opList.AddRange(command.Outputs);
                rr4.EnabledIROutputs = opList;
                rr4.OutputModulatedSignal(signal);
            }
            finally{
                rr4.ReleaseRR4();
            }
            return okMessage;
        }
        
        private ReturnMessage OutputSignalAsync(IObvaRo4_III rr4, Command command, IRPacket signal)
        {
            var opList = new OutputList();
            opList.AddRange(command.Outputs);

            var manager = ConnectionManager.GetAsyncOutputManager(rr4);
            // The callback replies through command.ProcessReturn with the error message or OK once
            // the queued signal has been handled.
            manager.QueueSignal(signal, opList, r => 
                command.ProcessReturn(r.Error != null ? new ReturnMessage(r.Error.Message) : okMessage, command.SocketAsyncEventArgs)
            );
            return null; //because the response belongs to a different thread (in ObvaRo3Service).
        }

        public void Stop()
        {
            // The null-conditional calls let Stop run before Start or after a Start that failed
            // early.
            commandSource?.Close();
            ConnectionManager?.Close();
        }

        private async Task<ReturnMessage> ResetNicAsync(Command command, LocationInfo locInfo)
        {
            if(LocationInfo.IsMKIII(locInfo.RRType)){
                // MK-III boards are reset through NodeSetup, which reads the setup data before
                // ResetNode.
                var setup = new NodeSetup(locInfo as ObvaRo4XPortLocationInfo);
                setup.GetSetupData();
                setup.ResetNode();
            }
            else if(LocationInfo.IsMKIV(locInfo.RRType) || LocationInfo.IsObvaRoX_IP(locInfo.RRType)){
                // MK-IV and IP-connected ObvaRoX devices get a UDP reset through
                // ConnectionManager.
                ConnectionManager.ResetByUdpCommand(command);
            }
            else{
                return new ReturnMessage($"Unable to reset network interface for this type of hardware: {locInfo.RRType}");
            }
            logger.Trace("Waiting {0}s for network interface at {1} to restart...", RESTART_DELAY, command.ObvaRoId);
            // After RESTART_DELAY seconds (8 × 1000 = 8000 ms), the device is reconnected through
            // GetObvaRo before OK is returned.
            await Task.Delay(RESTART_DELAY*1000)
                .ContinueWith(_=> ConnectionManager.GetConnectionInfo(command).GetObvaRo());
            return okMessage;
        }

        private ReturnMessage RaiseError(Command command, GetObvaRoFailedException gex)
        {
            switch(gex.Reason){
                
                case GetObvaRoFailedException.ReasonEnum.NoSuchDevice:
                    return RaiseError("Failed to find ObvaRo with " + command.ObvaRoId);

                case GetObvaRoFailedException.ReasonEnum.ConnectionFailed:
                    // A refused connection is reported as probably being used by another
                    // application, without logging the exception chain.
                    if(gex.InnerException is SocketException se && se.ErrorCode == (int)SocketError.ConnectionRefused){
                        return RaiseError("Connection refused by ObvaRo " + command.ObvaRoId + ". Is another app using it?");
                    }
                    //Leave this sync, because otherwise other threads that access the device can cause trouble.
                    lock (this){ 
                        logger.Error(gex);
                        Exception innerEx = gex;
                        // Logs every nested InnerException, outermost first, so the deepest cause
                        // also appears in the log.
                        while (innerEx.InnerException != null){
                            innerEx = innerEx.InnerException;
                            logger.Error(innerEx);
                        }
                        return RaiseError("Failed to connect to ObvaRo with ID = " + command.ObvaRoId);
                    }

                case GetObvaRoFailedException.ReasonEnum.Blocked:
                    return RaiseError($"Cannot connect to ObvaRo with {command.ObvaRoId} because it has been blocked.");
                
                default:
                    return RaiseError("Unable to find the ObvaRo device.");
            }
        }

        //
        // Return a message and log it too.
        //
        private static ReturnMessage RaiseError(string message)
        {
            logger.Error(message);
            return new ReturnMessage(message);
        }

        private static ReturnMessage RaiseError(Exception ex){
			logger.Error(ex.Message);
			// The stack trace goes only to trace level; the client sees just the message.
			logger.Trace(ex.StackTrace);
			return new ReturnMessage(ex.Message);
		}

        private readonly bool evalMode;
        private readonly IList<LocationInfo> dummyRrs;
        private CommandSource commandSource;
        /// <summary>
        /// One shared OK instance is returned for every success.
        /// </summary>
        private readonly ReturnMessage okMessage = new("OK");
        private readonly JsonSerializerOptions serializerOptions;
        
        /// <summary>
        /// Shared reply for the handlers that require HaveUnambiguousId.
        /// </summary>
        private const string missingDeviceIdMessage = "Require device id (name, mac, ip or host)";
        
        public RrHubController(bool evalMode, IList<LocationInfo> dummyRrs)
        {
            this.evalMode = evalMode;
            this.dummyRrs = dummyRrs;
            // Defaults that InitComms uses unless they are changed before Start.
            SocketPort = 40000;
            NumberConnections = 20;

            serializerOptions = new JsonSerializerOptions{
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
        }
    }
}
