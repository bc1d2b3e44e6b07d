/*
 * Builds the settings registry once, on first access to Instance. Each setting is registered with
 * a name, description, category, default value and command-line argument definition. Non-empty
 * values from appsettings.json then replace the defaults and record their source. Callers read
 * typed values through GetSetting. The class also reports the NLog logging rules and turns the
 * file's dummyUnits section into device location records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Extensions.Configuration;
using System.CommandLine;
using NLog.Targets;
using NLog;
using System.Net.Sockets;
using ObvaRo.GalroRix.Core.Eval;
using ObvaRo.ObvaRo4.StreamIO.IP;
using System.Net;

namespace ObvaRo.GalroRix.Settings
{
    public class SettingsList
    {
        private static SettingsList instance;
        private IConfigurationRoot fileConfig;

        public IDictionary<SettingNameEnum, ISettingValue> AllSettings { get; } =
            new Dictionary<SettingNameEnum, ISettingValue>();

        private SettingsList()
        {
            // The file is optional, with reload on change. LoadFromConfigFile copies values only
            // once, but DummyUnits reads fileConfig again on every access.
            fileConfig = new ConfigurationBuilder().AddJsonFile("appsettings.json", true, true).Build();

            AddSettingValue<string>(new SettingValue<string>(SettingNameEnum.Config, "File containing a list of ObvaRo Hub commands to execute on startup.", SettingCategoryEnum.General, "", new Argument<string>()));
            // IrData accepts zero or more arguments and defaults to the single file DeviceDB.xml.
            AddSettingValue(new SettingValue<string[]>(SettingNameEnum.IrData, "A list of files containing IR signal data.", SettingCategoryEnum.General, new[] { "DeviceDB.xml" }, new Argument<string>(){Arity = ArgumentArity.ZeroOrMore}));
            AddSettingValue(new SettingValue<bool>(SettingNameEnum.NoScan, "Prevents the hub from scanning for ObvaRo devices on startup.", SettingCategoryEnum.General, false,new Argument<bool>()));
            AddSettingValue(new SettingValue<int>(SettingNameEnum.ConnTimeout, "Timeout period for the connection to a ObvaRo device will be dropped if no activity. Units of seconds. Set to 0 to disable.", SettingCategoryEnum.General, 60, new Argument<int>()));
            AddSettingValue(new SettingValue<bool>(SettingNameEnum.NoHttp, "Prevents the HTTP server from starting (Web UI and HTTP REST API).", SettingCategoryEnum.HttpServer, false, new Argument<bool>()));
            AddSettingValue(new SettingValue<int>(SettingNameEnum.HttpPort, "The port used by the HTTP server.", SettingCategoryEnum.HttpServer, 5248, new Argument<int>()));
            AddSettingValue(new SettingValue<int>(SettingNameEnum.Port, "Port on which the socket server listens for client connections.", SettingCategoryEnum.SocketServer, 40000, new Argument<int>()));
            AddSettingValue(new SettingValue<int>(SettingNameEnum.Conns, "The number of sockets to make available for simultaneous client connections.", SettingCategoryEnum.SocketServer, 20, new Argument<int>()));
            AddSettingValue(new SettingValue<bool>(SettingNameEnum.Eval, "Use dummy ObvaRo devices rather than actual devices for testing and evaluation.", SettingCategoryEnum.General, false, new Argument<bool>()));



            // This must run after every AddSettingValue call, because it only visits settings
            // already in AllSettings.
            LoadFromConfigFile();
        }

        /// <summary>
        /// The list is created on first access, and construction also reads appsettings.json.
        /// </summary>
        public static SettingsList Instance => instance ?? (instance = new SettingsList());
        
    
        private void AddSettingValue<T>(SettingValue<T> setting)
        {
            // Dictionary.Add throws on a duplicate key, so each SettingNameEnum member can be
            // registered only once.
            AllSettings.Add(setting.Name, setting);
        }

        public SettingValue<T> GetSettingValue<T>(SettingNameEnum settingName)
        {
            // The as-cast gives null when T differs from the registered type, for example
            // GetSettingValue<bool>(HttpPort). A name that was never registered throws
            // KeyNotFoundException.
            return AllSettings[settingName] as SettingValue<T>;
        }

        public T GetSetting<T>(SettingNameEnum settingName)
        {
            // If T does not match the registered type, the lookup returns null and reading Value
            // throws NullReferenceException.
            return GetSettingValue<T>(settingName).Value;
        }

        private void LoadFromConfigFile()
        {
            foreach (var settingValue in AllSettings.Values)
            {
                // Keys are the enum names in lower case, so HttpPort is read from "httpport".
                // Configuration key lookup ignores case.
                string name = settingValue.Name.ToString().ToLower();
                var value = fileConfig[name];
                // Absent or empty entries keep the default value and leave Source unchanged.
                // Setting types other than string, string[], bool and int are not read from the
                // file.
                if (!string.IsNullOrEmpty(value))
                {
                    // Strings are taken as-is. String arrays are split on ',', ';' or ':' (not a
                    // drive letter's colon) and trimmed, so "a.xml; b.xml" gives ["a.xml", "b.xml"].
                    if (settingValue.Type == typeof(string))
                    {
                        ((SettingValue<string>)settingValue).Value = value;
                        // Source is set by assignment, not OR-ed in, so it becomes exactly
                        // SettingsFile.
                        settingValue.Source = SettingSource.SettingsFile;
                    }
                    else if (settingValue.Type == typeof(string[]))
                    {
                        ((SettingValue<string[]>)settingValue).Value = Regex.Split(value, @"[,;]|(?<!(^|[,;:])\s*[A-Za-z]):").Select(s => s.Trim()).ToArray();
                        settingValue.Source = SettingSource.SettingsFile;
                    }
                    else if (settingValue.Type == typeof(bool))
                    {
                        // Boolean.TryParse accepts only "true" or "false", in any case. A value
                        // such as "yes" is ignored, and the default and source stay.
                        if (Boolean.TryParse(value, out var bValue))
                        {
                            ((SettingValue<bool>)settingValue).Value = bValue;
                            settingValue.Source = SettingSource.SettingsFile;
                        }
                    }

                    else if (settingValue.Type == typeof(int))
                    {
                        // A value such as "5248x" fails to parse, so the default and source stay.
                        if (Int32.TryParse(value, out var iValue))
                        {
                            ((SettingValue<int>)settingValue).Value = iValue;
                            settingValue.Source = SettingSource.SettingsFile;
                        }
                    }
                }
            }
        }

        public IList<object> LogSettings
        {
            get
            {
                var ret = new List<object>();
            
                // Rules without targets are skipped. Aggregate needs at least one element, which
                // the Any check guarantees.
                foreach (var rule in LogManager.Configuration.LoggingRules)
                {
                    if (rule.Targets.Any())
                    {
                        var target = rule.Targets.Select(t => t.Name).Aggregate((i, j) => i + ", " + j);
                        var level = string.Join(", ", rule.Levels.Select(l => l.ToString()));
                        // Each rule becomes an anonymous object, for example target "file,
                        // console" with level "Info, Warn".
                        ret.Add(new {target, level});
                    }
                }

                return ret;
            }
        }

        // Create a list of dummy devices from the config file, to expose to the Hub
        public IList<LocationInfo> DummyUnits
        {
            get
            {
                // A missing dummyUnits section gives an empty array instead of null, so the result
                // is an empty list.
                var dummyUnits = fileConfig.GetSection("dummyUnits").Get<DummyObvaRo[]>() ?? Array.Empty<DummyObvaRo>();
                // Only entries of type UsbSerial, IpStreamv4 or Ethernet are kept, and others are
                // dropped. IPAddress.Parse throws on malformed address text, and the list is
                // rebuilt on every read.
                return dummyUnits.Where(rrInfo => rrInfo.RrType == LocationInfo.ObvaRoType.UsbSerial || 
                                                                 rrInfo.RrType == LocationInfo.ObvaRoType.IpStreamv4 || 
                                                                 rrInfo.RrType == LocationInfo.ObvaRoType.Ethernet)
                                                                 .Select(rrInfo => new DummyObvaRo4LocationInfo(IpUtils.StrToMacAddrBytes(rrInfo.MacAddress), IPAddress.Parse(rrInfo.IpAddress), rrInfo.RrType)).Cast<LocationInfo>().ToList();
            }
        }

        public enum SettingCategoryEnum
        {
            General,
            SocketServer,
            HttpServer
        }
        
        public enum LogSettingEnum
        {   NotDefined,
            Quiet, 
            Info, 
            Verbose
        }

        /// <summary>
        /// Flag values can be combined. Default is 0, meaning no bit is set.
        /// </summary>
        [Flags]
        public enum SettingSource
        {
            Default = 0x00,
            SettingsFile = 0x01,
            CommandLine = 0x02
        }

        /// <summary>
        /// Each member names one registered setting, and its lower-cased name is that setting's
        /// appsettings.json key.
        /// </summary>
        public enum SettingNameEnum
        {
            Config,
            IrData,
            NoScan,
            ConnTimeout,
            NoHttp,
            HttpPort,
            Port,
            Conns,
            Eval,
        }
    }
    



}
