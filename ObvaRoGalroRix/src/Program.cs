using ObvaRo.GalroRix.Settings;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRo.GalroRix;

/// <summary>
/// Parses the command line into settings, starts the hub, then blocks until Ctrl-C, process exit or
/// the end of the web host.
/// </summary>
public class Program
{
    private GalroRix rrHub;

    /// <summary>
    /// Wait handle...
    /// </summary>
    private readonly ManualResetEvent completionWaitHandle;

    /// <summary>Application settings.</summary>
    private readonly Settings.Settings settings;

    #region Startup

    private static void Main(string[] args)
    {
        try
        {
            new Program(args);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    /// <summary>
    /// The handler runs inside Invoke and never returns normally because it calls Environment.Exit,
    /// so the ProcessExit hookup comes before it.
    /// </summary>
    public Program(string[] args)
    {
        completionWaitHandle = new ManualResetEvent(false);
        settings = Settings.Settings.Instance;
        var rootCommand = CreateRootCommand();
        AppDomain.CurrentDomain.ProcessExit += CurrentDomainProcessExit;
        rootCommand.Invoke(args);
    }

    #endregion Startup

    #region Shutdown

    private void CurrentDomainProcessExit(object sender, EventArgs e)
    {
        completionWaitHandle.Set();
    }

    #endregion Shutdown

    #region Command line parsing

    /// <summary>
    /// Create the command line parser.
    /// </summary>
    /// <returns></returns>
    private RootCommand CreateRootCommand()
    {
        var logLevelArg = new Argument<string>();
        logLevelArg.AddValidator(arg =>
        {
            // Only the first token is checked; an unknown name yields an error message, null means
            // valid.
            var val = arg.Tokens[0].Value;
            return Enum.TryParse(val, true, out Settings.Settings.LogSettingEnum _) ? null : $"Unrecognised log level '{val}'.";
        });

        var rootCommand = new RootCommand("");
        // Create a command-line option for each setting and add it to the root command.
        foreach (var s in settings.AllSettings.Values)
        {
            // One option per setting, named "--" plus the lowercased setting name.
            rootCommand.AddOption(s.GetCommandLineOption());
        }
        rootCommand.Description = "Multiplexes commands for control of ObvaRo devices.";
        // Specify what the handler should do with the parsed command line values.
        rootCommand.Handler = CommandHandler.Create((CommandLineArgs args) =>
        {
            if (args.IrData?.Length > 0)
            {
                // We need special handling for IR data, since the same option may be used to specify
                // multiple values. So start by getting the existing value of the setting and add
                // the command line arguments to it, rather than replacing it.
                var setting = settings.GetSettingValue<string[]>(Settings.Settings.SettingNameEnum.IrData);
                // Command-line IR data files are appended to the configured ones instead of
                // replacing them.
                var irDataFiles = setting.Value.ToList();
                irDataFiles.AddRange(args.IrData);
                // Duplicates are dropped case-insensitively, e.g. "a.txt" and "A.TXT" keep one
                // entry.
                setting.Value = irDataFiles.Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
                // Flag is OR-ed in so the configured source is kept alongside CommandLine.
                setting.Source |= Settings.Settings.SettingSource.CommandLine;
            }

            // Must run before the hub is created, since its constructor reads these settings.
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.Config, args.Config);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.NoScan, args.NoScan);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.ConnTimeout, args.ConnTimeout);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.Eval, args.Eval);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.NoHttp, args.NoHttp);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.HttpPort, args.HttpPort);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.Port, args.Port);
            CheckCommandLineInput(Settings.Settings.SettingNameEnum.Conns, args.Conns);

            rrHub = new GalroRix();
            // Startup blocks in app.Run, so it runs off this thread so this one can wait on the
            // handle. The web host ends on its own on SIGTERM, and then the process ends too.
            Task.Run(() => rrHub.Startup()).ContinueWith(_ => completionWaitHandle.Set());

            Console.CancelKeyPress += Close;
            // Set by Ctrl-C, process exit or the end of Startup.
            completionWaitHandle.WaitOne();
            // Esnure all output has a chance to be displayed. 
            // This is because have comman line commands have Eval=true. E.g.:
            // galrorix -i "..." -n 0 -conns 0 -no_http -t 0 -e
            Thread.Sleep(750);
            // Forces exit even while the web host is still running on the background task.
            Environment.Exit(0);
        });
        return rootCommand;
    }

    /// <summary>
    /// Signal handler (on Ctrl-C).
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Close(object sender, ConsoleCancelEventArgs e)
    {
        // Cancelling keeps the process alive so the sleep and orderly exit above can run.
        e.Cancel = true;
        completionWaitHandle.Set();
    }

    /// <summary>
    /// Check in the command line arguments have specified a new value for a setting.
    /// If so, then update the setting value with the new from the command vakue.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="setting"></param>
    /// <param name="commandLineArg"></param>
    private void CheckCommandLineInput<T>(Settings.Settings.SettingNameEnum setting, T commandLineArg)
    {
        var setValue = settings.GetSettingValue<T>(setting);
        // The flag is set by the argument's validator, so only settings actually given on the
        // command line are overwritten.
        if (!setValue.HaveCommandLineArg)
            return;
        setValue.Value = commandLineArg;
        setValue.Source = Settings.Settings.SettingSource.CommandLine;
    }

    #endregion Command line parsing
}
