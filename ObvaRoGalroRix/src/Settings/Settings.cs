/*
 * Holds the program's settings in one lazily created shared instance. The constructor reads an
 * optional appsettings.json and registers each setting with its description, category, default and
 * command-line argument. It then copies any values found in the file over those defaults. Callers
 * read typed values through GetSetting<T>. The same file configuration also supplies the dummy
 * device list used for evaluation, and LogSettings summarises the current NLog rules.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using NLog;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Core.Eval;

namespace ObvaRo.GalroRix.Settings;

public class Settings
{
    /// <summary>
    /// Each member gets exactly one entry in AllSettings during construction. Its lower-cased name
    /// is also the file key, so ConnTimeout is read from "conntimeout".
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

    public enum SettingCategoryEnum
    {
        General,
        SocketServer,
        HttpServer,
    }

    /// <summary>
    /// Default is zero, meaning neither the file nor the command line supplied the value; the other
    /// values can be combined with a bitwise or.
    /// </summary>
    [Flags]
    public enum SettingSource
    {
        Default = 0,
        SettingsFile = 1, // appsettings.json file
        CommandLine = 2, // command line switches
    }

    public enum LogSettingEnum
    {
        NotDefined,
        Quiet,
        Info,
        Verbose,
    }

    /// <summary>
    /// Stays null until Instance is first read.
    /// </summary>
    private static Settings instance;
    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so each setting name can be registered only once.
    /// </summary>
    public IDictionary<SettingNameEnum, ISettingValue> AllSettings { get; } = new Dictionary<SettingNameEnum, ISettingValue>();

    private Settings()
    {
        // The values copied into AllSettings are read from the file once. DummyUnits queries
        // fileConfig again on every get.
        var conf = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        fileConfig = conf.Build();

        // LoadFromConfigFile skips empty values, so the file cannot change this empty default to
        // another empty value.
        AddSettingValue(new SettingValue<string>(SettingNameEnum.Config,
            "File containing a list of ObvaRo Hub commands to execute on startup.",
            SettingCategoryEnum.General, "", new Argument<string>()));

        AddSettingValue(new SettingValue<string[]>(SettingNameEnum.IrData,
            "A list of files containing IR signal data.",
            SettingCategoryEnum.General,
            new[] { "DeviceDB.xml" }, new Argument<string>()
            {
                Arity = ArgumentArity.ZeroOrMore,
            }));

        AddSettingValue(new SettingValue<bool>(SettingNameEnum.NoScan,
            "Prevents the hub from scanning for ObvaRo devices on startup.",
            SettingCategoryEnum.General, false, new Argument<bool>()));

        AddSettingValue(new SettingValue<int>(SettingNameEnum.ConnTimeout,
            "Timeout period for the connection to a ObvaRo device will be dropped if no activity. Units of seconds. Set to 0 to disable.",
            SettingCategoryEnum.General, 60, new Argument<int>()));

        AddSettingValue(new SettingValue<bool>(SettingNameEnum.NoHttp,
            "Prevents the HTTP server from starting (Web UI and HTTP REST API).",
            SettingCategoryEnum.HttpServer, false, new Argument<bool>()));

        AddSettingValue(new SettingValue<int>(SettingNameEnum.HttpPort,
            "The port used by the HTTP server.",
            SettingCategoryEnum.HttpServer, 5248, new Argument<int>()));

        AddSettingValue(new SettingValue<int>(SettingNameEnum.Port,
            "Port on which the socket server listens for client connections.",
            SettingCategoryEnum.SocketServer, 40000, new Argument<int>()));

        AddSettingValue(new SettingValue<int>(SettingNameEnum.Conns,
            "The number of sockets to make available for simultaneous client connections.",
            SettingCategoryEnum.SocketServer, 20, new Argument<int>()));

        AddSettingValue(new SettingValue<bool>(SettingNameEnum.Eval,
            "Use dummy ObvaRo devices rather than actual devices for testing and evaluation.",
            SettingCategoryEnum.General, false, new Argument<bool>()));

        // Must run after every AddSettingValue call, because it only visits settings already
        // present in AllSettings.
        LoadFromConfigFile();
    }

    /// <summary>
    /// The first read constructs the instance, which also loads the file; later reads return the
    /// same object.
    /// </summary>
    public static Settings Instance => instance ?? (instance = new Settings());

    private void AddSettingValue<T>(SettingValue<T> setting)
    {
        AllSettings.Add(setting.Name, setting);
    }

    /// <summary>
    /// The as-cast yields null when T does not match the registered type, for example asking for
    /// int on IrData. An unregistered name throws KeyNotFoundException.
    /// </summary>
    public SettingValue<T> GetSettingValue<T>(SettingNameEnum settingName)
    {
        return AllSettings[settingName] as SettingValue<T>;
    }

    /// <summary>
    /// For example, GetSetting&lt;int&gt;(Port) returns 40000 unless the file gave a valid integer
    /// for "port". A mismatched T makes .Value throw NullReferenceException.
    /// </summary>
    public T GetSetting<T>(SettingNameEnum settingName)
    {
        return GetSettingValue<T>(settingName).Value;
    }

    private readonly IConfigurationRoot fileConfig;

    private void LoadFromConfigFile()
    {
        foreach (var settingValue in AllSettings.Values)
        {
            var cfgKey = settingValue.Name.ToString().ToLower(); // config file key is lower case version of enum setting name
            // Microsoft.Extensions.Configuration matches keys case-insensitively, so "Port" in the
            // file is also found.
            var cfgValue = fileConfig[cfgKey];
            // A missing or empty value leaves the default and Source untouched.
            if (!string.IsNullOrEmpty(cfgValue))
            {
                // Strings are taken as they are. String arrays are split on ',', ';' or ':' and
                // trimmed, so "a.xml; b.xml" gives two files. The colon of a drive letter, as in
                // "C:\data\a.xml", does not split.
                if (settingValue.Type == typeof(string))
                {
                    ((SettingValue<string>)settingValue).Value = cfgValue;
                    settingValue.Source = SettingSource.SettingsFile;
                }
                else if (settingValue.Type == typeof(string[]))
                {
                    ((SettingValue<string[]>)settingValue).Value = Regex.Split(cfgValue, @"[,;]|(?<!(^|[,;:])\s*[A-Za-z]):").Select(s => s.Trim()).ToArray();
                    settingValue.Source = SettingSource.SettingsFile;
                }
                else if (settingValue.Type == typeof(bool))
                {
                    // bool.TryParse accepts only "true" or "false", in any case. A value like
                    // "yes" is ignored and the default kept.
                    if (bool.TryParse(cfgValue, out var boolVal))
                    {
                        ((SettingValue<bool>)settingValue).Value = boolVal;
                        settingValue.Source = SettingSource.SettingsFile;
                    }
                }
                else if (settingValue.Type == typeof(int))
                {
                    // A value such as "40000" parses. "4e4" or an out-of-range number fails and
                    // leaves the default.
                    if (int.TryParse(cfgValue, out var intVal))
                    {
                        ((SettingValue<int>)settingValue).Value = intVal;
                        settingValue.Source = SettingSource.SettingsFile;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns one anonymous Target/Levels object per rule that has at least one target. Rules
    /// without targets are left out.
    /// </summary>
    public IList<object> LogSettings
    {
        get
        {
            List<object> retVals = new();
            var rules = LogManager.Configuration.LoggingRules;
            foreach (var rule in rules)
            {
                // Aggregate without a seed throws on an empty sequence, so this check must come
                // first.
                if (rule.Targets.Any())
                {
                    // Several targets are joined with ", ", for example "console, file".
                    var targetName = rule.Targets.Select(t => t.Name).Aggregate((i, j) => i + ", " + j);
                    var levels = string.Join(", ", rule.Levels.Select(l => l.ToString()));
                    retVals.Add(new { Target = targetName, Levels = levels });
                }
            }
            return retVals;
        }
    }

    /// <summary>
    /// Builds fake device locations from the file's dummyUnits section, reading it afresh on each
    /// get. Ordinary units come first, followed by RRPico units.
    /// </summary>
    public IList<LocationInfo> DummyUnits
    {
        get
        {
            var dummyUnits = fileConfig.GetSection("dummyUnits").Get<IList<DummyObvaRoConfig>>();
            // A missing or empty section gives an empty list rather than null.
            if (dummyUnits is null || dummyUnits.Count == 0)
            {
                return new List<LocationInfo>();
            }
            // Only entries that pass IsLocationInfo are built here. A malformed IP address or
            // serial number throws instead of being skipped; network entries need no serial number.
            var retVal = dummyUnits.Where(rrInfo => LocationInfo.IsLocationInfo(IpUtils.StrToMacAddrBytes(rrInfo.MacAddress), rrInfo.RrType))
                .Select(rrInfo => new DummyObvaRo4LocationInfo(
                    IpUtils.StrToMacAddrBytes(rrInfo.MacAddress),
                    System.Net.IPAddress.Parse(rrInfo.IpAddress),
                    rrInfo.RrType,
                    rrInfo.SerialNumber is null ? 0 : int.Parse(rrInfo.SerialNumber),
                    rrInfo.Firmware))
                .Cast<LocationInfo>()
                .ToList();
            // A local counter, so every read of the property numbers Pico units from 1 again.
            var devNumber = 1;
            // The lambda increments the captured counter as AddRange enumerates. The first RRPico
            // entry gets device number 1 and the second gets 2. Each gets a name such as
            // "RRPico-123" from its serial number.
            var picoUnits = dummyUnits.Where(rrInfo => rrInfo.RrType == LocationInfo.ObvaRoType.RRPico)
                .Select(rrInfo => new DummyObvaRoPicoLocationInfo(int.Parse(rrInfo.SerialNumber), devNumber++, "RRPico-" + rrInfo.SerialNumber, rrInfo.Firmware)).Cast<LocationInfo>();
            retVal.AddRange(picoUnits);
            return retVal;
        }
    }
}
