using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Extensions;
using ObvaRo.GalroRix.Http;
using ObvaRo.GalroRix.Http.SignalR;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Web;
using System;
using System.Diagnostics;
using System.IO;

namespace ObvaRo.GalroRix;

/// <summary>
/// The main application class.
/// </summary>
public class GalroRix
{
    // Use a NLog logger.
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    #region Main members

    /// <summary>
    /// The ObvaRo Hub controller.
    /// </summary>
    private readonly RrHubController rrHubController;

    /// <summary>
    /// The signal DB service.
    /// </summary>
    private readonly SignalDbService signalService;

    /// <summary>
    /// Application settings.
    /// </summary>
    private readonly Settings.Settings settings;

    /// <summary>
    /// Whether we are in evaluation mode
    /// </summary>
    private readonly bool evalMode;

    #endregion Main members

    #region Startup

    /// <summary>
    /// Application object constructor.
    /// </summary>
    public GalroRix()
    {
        // Trace switches are set before any SDK object is created below.
        InitLogging();
        try
        {
            settings = Settings.Settings.Instance;
            signalService = new SignalDbService();
            evalMode = settings.GetSetting<bool>(Settings.Settings.SettingNameEnum.Eval);
            rrHubController = new RrHubController(evalMode, settings.DummyUnits)
            {
                SignalService = signalService,
                AppInfo = GetDllVersions(),
                SocketPort = settings.GetSetting<int>(Settings.Settings.SettingNameEnum.Port),
                NumberConnections = settings.GetSetting<int>(Settings.Settings.SettingNameEnum.Conns)
            };
            // Static, so it applies to every connection.
            ConnectionInfo.ConnectionTimeout = settings.GetSetting<int>(Settings.Settings.SettingNameEnum.ConnTimeout);
        }
        catch (Exception e)
        {
            // Errors are only logged; fields left unset stay null and Startup will then fail.
            logger.Fatal(e.Message);
            logger.Info(e.StackTrace);
        }
    }

    #endregion Startup

    #region Start routines

    /// <summary>
    /// Start the main routine.
    /// </summary>
    public void Startup()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Console is raised to Info so the banner and warnings below are visible.
        ConsoleLogOutput.EnableConsoleInfoLog();
        logger.Info($"\n=== Starting GalroRix (V{version.Major}.{version.Minor:D2}) ===\n");
        if (evalMode)
            logger.Info("Evaluation mode, no actual ObvaRo devices will be used.");
        // Runs before the web host starts, so data is present when the first clients connect.
        signalService.InitialLoadSignalsFromFiles(settings.GetSetting<string[]>(Settings.Settings.SettingNameEnum.IrData));
        if (!signalService.HaveSignalData)
            logger.Warn("WARNING: No IR signal data has been loaded.");

        try
        {
            // Need to set the content root path to the current dir, otherwise Windows services
            // try to use Windows\System32 instead. On Linux the current directory was already set correctly.
            var options = new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
            };
            var builder = WebApplication.CreateBuilder(options);
            // UseNLog routes ASP.NET Core logging through NLog once the default providers are
            // cleared.
            builder.Logging.ClearProviders().SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            builder.WebHost.UseKestrel().UseNLog();
            // Side note, built-in logging adds these providers by default in a this order:
            //   Console, Debug, EventSource
            builder.Services.AddControllers();
            // The same instances the hub uses are registered, so controllers and hubs share state
            // with the socket side.
            builder.Services.AddSingleton(settings);
            builder.Services.AddSingleton(rrHubController);
            builder.Services.AddSingleton(rrHubController.SignalService);
            builder.Services.AddSignalR();
            builder.Services.AddHostedService<SignalRLogger>();
            builder.Services.AddHostedService<LifetimeEventsHostedService>();
            builder.Services.AddSwaggerGen();
            // Has no effect unless the process is started as a Windows service.
            builder.Host.UseWindowsService();
            var app = builder.Build();
            // With NoHttp only static files are served and nohttp.html is the default page; no API
            // or /ws endpoint is mapped.
            if (settings.GetSetting<bool>(Settings.Settings.SettingNameEnum.NoHttp))
            {
                var defaultFilesOptions = new DefaultFilesOptions();
                defaultFilesOptions.DefaultFileNames.Clear();
                defaultFilesOptions.DefaultFileNames.Add("nohttp.html");
                app.UseDefaultFiles(defaultFilesOptions).UseStaticFiles();
            }
            else
            {
                app.UseSwagger();
                // Registered before the request logger and routing so exceptions thrown by either
                // are turned into JSON responses.
                app.UseMiddleware<ExceptionHandler>();
                app.UseMiddleware<RequestLogger>();
                app.Use(async (context, next) =>
                {
                    await next();
                    var path = context.Request.Path.Value;
                    // Client-side routes with no file extension fall back to index.html; /api/
                    // paths keep their 404.
                    if (context.Response.StatusCode == 404 && !Path.HasExtension(path) && !path.StartsWith("/api/"))
                    {
                        context.Request.Path = "/index.html";
                        // Re-runs the rest of the pipeline with the rewritten path.
                        await next();
                    }
                });
                app.UseStaticFiles();
                app.UseRouting();
                app.UseEndpoints(ep =>
                {
                    ep.MapControllers();
                    ep.MapHub<GalroRixSignalRClientHub>("/ws");
                });
                if (app.Environment.IsDevelopment())
                    app.UseDeveloperExceptionPage();
            }

            // Blocks until the host shuts down.
            app.Run(GetRootUrl());
        }
        catch (Exception e)
        {
            logger.Fatal(e.Message);
            logger.Info(e.StackTrace);
        }
    }

    /// <summary>
    /// Get the root URL on which this HTTP server listens.
    /// </summary>
    /// <returns></returns>
    private string GetRootUrl()
    {
        var port = settings.GetSetting<int>(Settings.Settings.SettingNameEnum.HttpPort);
        return $"http://*:{port}/";
    }

    /// <summary>
    /// Setup the logging.
    /// </summary>
    private static void InitLogging()
    {
        // Redirect internal diagnostics to NLog.
        Trace.Listeners.Add(new NLogTraceListener { DefaultLogLevel = NLog.LogLevel.Error });

        // Switch off this low level tracing in the ObvaRo SDK,.
        RRTrace.sdkTraceSwitch.Level = TraceLevel.Error;
        RRTrace.asyncOutputTraceSwitch.Level = TraceLevel.Error;
        RRTrace.networkTraceSwitch.Level = TraceLevel.Error;
        // USB tracing is kept at Warning, one level more verbose than the others.
        RRTrace.usbTraceSwitch.Level = TraceLevel.Warning;
    }

    #endregion Start routines

    #region Version info

    /// <summary>
    /// Build a string containing the application version.
    /// </summary>
    /// <returns></returns>
    private string GetDllVersions()
    {
        var rrhVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Minor is padded to two digits, e.g. version 2.5 gives "GalroRix (2.05)".
        return $"GalroRix ({rrhVer.Major}.{rrhVer.Minor:D2})";
    }

    #endregion Version info
}
