/*
 * Loads IR signal databases from files, choosing the reader by lowercased extension: XML goes
 * through the serializer and TXT through the irNetBox-format reader. Several files can be merged
 * into one AVDeviceDB, matching devices by name. The multi-file path logs any problem through NLog
 * and carries on. LoadFile instead throws for an unknown extension and lets reader errors
 * propagate.
 */
using NLog;
using ObvaRo.AvDeviceDb;
using ObvaRo.Util.Serialization;

namespace ObvaRo.GalroRix.Core {
    public class SignalLoader {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// All XML files are merged before any TXT file, whatever the input order. So if two files
        /// share a device name, the XML copy is kept. For example, ["a.TXT","b.xml","c.pdf"] logs
        /// c.pdf as ignored, loads b.xml, then merges a.TXT.
        /// </summary>
        public AVDeviceDB LoadMultipleFiles(string[] fileNames) {
            List<string> xmlFileNames = new();
            List<string> txtFileNames = new();
            foreach(string fileName in fileNames) {
                string extension = GetLoweredFileExtension(fileName);
                if(extension == "xml") {
                    xmlFileNames.Add(fileName);
                } else if(extension == "txt") {
                    txtFileNames.Add(fileName);
                } else {
                    RaiseLoadError("Ignoring signal database file: " + fileName);
                }
            }
            // Created only after the first successful load, so the method returns null for an
            // empty array or when every file fails.
            AVDeviceDB? db = null;
            foreach(string fileName in xmlFileNames) {
                try {
                    AVDeviceDB thisDb = LoadXMLFile(fileName);
                    if(db == null) {
                        db = new();
                    }
                    // With overwrite false, a device name that is already present is logged and
                    // skipped rather than merged.
                    MergeSignalDatabases(db, thisDb, false);
                } catch(Exception ex) {
                    RaiseLoadError(ex.Message);
                }
            }
            foreach(string fileName in txtFileNames) {
                try {
                    AVDeviceDB thisDb = LoadIrNetBoxFormatFile(fileName);
                    if(db == null) {
                        db = new();
                    }
                    MergeSignalDatabases(db, thisDb, false);
                } catch(Exception ex) {
                    RaiseLoadError(ex.Message);
                }
            }
            return db;
        }

        /// <summary>
        /// Loads a single file without merging. Exceptions from either reader reach the caller.
        /// </summary>
        public AVDeviceDB LoadFile(string filename) {
            string extension = GetLoweredFileExtension(filename);
            if(extension == "xml") {
                return LoadXMLFile(filename);
            } else if(extension == "txt") {
                return LoadIrNetBoxFormatFile(filename);
            } else {
                throw new Exception("Ignoring signal database file: " + filename);
            }
        }

        /// <summary>
        /// A null thisDb is a no-op. Devices whose name is new are added to masterDb. An existing
        /// device only receives signals when overwrite is true, and each signal is then passed to
        /// AddSignal with that flag.
        /// </summary>
        public void MergeSignalDatabases(AVDeviceDB masterDb, AVDeviceDB? thisDb, bool overwrite = false) {
            if(thisDb == null) {
                return;
            }
            foreach(AVDevice device in thisDb.AVDevices) {
                AVDevice? masterDevice = masterDb.GetAVDevice(device.Name);
                if(masterDevice == null) {
                    masterDb.AddAVDevice(device);
                } else {
                    if(overwrite) {
                        foreach(var signal in device.Signals) {
                            masterDevice.AddSignal(signal, overwrite);
                        }
                    } else {
                        RaiseLoadError("Failed to add device " + device.Name + " because it has already been loaded");
                    }
                }
            }
        }

        private AVDeviceDB LoadXMLFile(String file) {
            var loadResult = Serializer.AvDeviceDbFromXmlFile(file);
            var db = loadResult.Object;
            logger.Info("Loaded signal data from file: " + file);
            return db;
        }

        /// <summary>
        /// Each TXT file yields one device, which is wrapped in a new database so it can be merged
        /// like the XML results.
        /// </summary>
        public AVDeviceDB LoadIrNetBoxFormatFile(string filePath) {
            var device = FileUtils.LoadirNetBoxFormatFile(filePath);
            logger.Info("Loaded signal data from file: " + filePath);
            var db = new AVDeviceDB();
            db.AddAVDevice(device);
            return db;
        }

        /// <summary>
        /// Only logs at Error level; it does not throw or notify callers.
        /// </summary>
        private void RaiseLoadError(string message) {
            logger.Error(message);
        }

        /// <summary>
        /// Returns the text after the last dot, lowercased. It returns empty when there is no dot
        /// or the dot is last. For example, "Sig.XML" gives "xml" and "sig." gives "". A dot in a
        /// directory name also counts, so "dir.v2/sig" gives "v2/sig", which matches no reader.
        /// </summary>
        private string GetLoweredFileExtension(string fileName) {
            int index = fileName.LastIndexOf('.');
            if(index < 0 || index == fileName.Length - 1) {
                return string.Empty;
            }
            return fileName[(index + 1)..].ToLower();
        }
    }
}
