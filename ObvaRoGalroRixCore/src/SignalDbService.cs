/*
 * Keeps one in-memory AV device signal database, which is replaced or merged from files and
 * queried by device and signal name. Every read and write of it takes the same lock, so a load and
 * a lookup never run at the same time. Lookups give false, an empty list or null until data with
 * at least one device has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ObvaRo.AvDeviceDb;
using ObvaRo.IR;

namespace ObvaRo.GalroRix.Core
{
    public class SignalDbService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger(); 
        
        private AVDeviceDB signalDb;

        /// <summary>
        /// Assigns whatever LoadMultipleFiles returns without a null check, unlike
        /// LoadSignalsFromFile, which keeps old data when replacing it with nothing.
        /// </summary>
        public void InitialLoadSignalsFromFiles(string[] signalFiles){
            var signalLoader = new SignalLoader();
            lock (signalDbLock){
                signalDb = signalLoader.LoadMultipleFiles(signalFiles);
            }
        }
        
        /// <summary>
        /// With clearCurrentData false, the file's data is merged into the existing database; only
        /// if none exists yet does the loaded result, even null, become the database.
        /// </summary>
        public void LoadSignalsFromFile(string filename, bool clearCurrentData = true)
        {
            var signalLoader = new SignalLoader();
            lock (signalDbLock){
                AVDeviceDB loadedData = signalLoader.LoadFile(filename);
                if(clearCurrentData){
                    if(loadedData!=null){ //If the file was empty or wasn't understood.Preserve the pre-existing signal data.
                        if(signalDb!=null) logger.Debug("All previous IR signal data has been cleared."); //to avoid adding the line if nothing existed before.
                        signalDb = loadedData;
                    }
                }else if(signalDb==null){ //Nothing loaded yet, so there is nothing to merge into.
                    signalDb = loadedData;
                }else{
                    signalLoader.MergeSignalDatabases(signalDb, loadedData, true);
                }
            }
        } 
        
        /// <summary>
        /// True only when a database exists and holds at least one device; the other lookups test
        /// this first.
        /// </summary>
        public bool HaveSignalData{
            get{
                lock (signalDbLock){
                    return signalDb != null && signalDb.AVDevices.Any();
                }
            }
        }

        public bool HaveDevice(string deviceName)
        {
            if (!HaveSignalData) return false;
                
            lock (signalDbLock){
                // The match ignores case using invariant culture rules, so "TV" finds a device
                // named "tv".
                return signalDb.GetAVDeviceNames().Any(s => s.Equals(deviceName, StringComparison.InvariantCultureIgnoreCase));
            }
        }
        
        public IList<string> GetDeviceNames(){
            if(!HaveSignalData) return new List<string>();
            
            lock (signalDbLock){
                return signalDb.GetAVDeviceNames();
            }
        }
        
        /// <summary>
        /// Returns null both when no data is loaded and when the device is unknown, whereas
        /// GetDeviceNames returns an empty list.
        /// </summary>
        public IList<string> GetSignalNamesInDevice(string deviceName)
        {
            if(!HaveSignalData) return null;

            lock (signalDbLock){
                return signalDb.GetAVDevice(deviceName)?.GetSignalNames();
            }
        }

        public IRPacket GetSignal(string deviceName, string signalName)
        {
            if(!HaveSignalData) return null;

            lock (signalDbLock){
               return signalDb.GetAVDevice(deviceName)?.GetSignal(signalName);
            }
        }
        
        private readonly object signalDbLock = new object(); 
    }
}
