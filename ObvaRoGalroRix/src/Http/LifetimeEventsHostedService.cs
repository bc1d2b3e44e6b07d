/*
 * Ties the hub's start and stop to the ASP.NET Core host lifetime. StartAsync only registers
 * callbacks. The hub is started in OnStarted, once the host reports that the application has
 * started, using the Config and NoScan settings. In OnStopping the hub is stopped and all devices
 * are disposed. The server address logged at start comes from the IServerAddressesFeature captured
 * in the constructor.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using NLog;
using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Settings;
using ObvaRo.Util;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRo.GalroRix.Http
{
    public class LifetimeEventsHostedService : IHostedService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IHostApplicationLifetime appLifetime;
        private readonly IServerAddressesFeature serverAddressesFeature;
        private readonly Settings.Settings settings;
        private readonly RrHubController rrHubController;

        public LifetimeEventsHostedService(IHostApplicationLifetime appLifetime, Settings.Settings settings, RrHubController rrHubController, IServer server)
        {
            this.appLifetime = appLifetime;
            this.settings = settings;
            this.rrHubController = rrHubController;
            // A null server leaves the feature null, and the start message then shows no address.
            serverAddressesFeature = server?.Features.Get<IServerAddressesFeature>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            appLifetime.ApplicationStarted.Register(OnStarted);
            appLifetime.ApplicationStopping.Register(OnStopping);
            appLifetime.ApplicationStopped.Register(OnStopped);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // All shutdown work runs in the OnStopping callback, so nothing is left to do here.
            return Task.CompletedTask;
        }

        private void OnStarted()
        {
            // With NoHttp set, only the start message is skipped; the hub is still started.
            if (!settings.GetSetting<bool>(Settings.Settings.SettingNameEnum.NoHttp))
            {
                logger.Info("HTTP server started at " + serverAddressesFeature?.Addresses.FirstOrDefault());
            }
            // The handler is attached before Start, so a StartupComplete raised during Start is
            // still handled.
            rrHubController.StartupComplete += (object? sender, EventArgs args) =>
            {
                ConsoleLogOutput.ResetConsoleInfoLog();
            };
            rrHubController.Start(settings.GetSetting<string>(Settings.Settings.SettingNameEnum.Config), settings.GetSetting<bool>(Settings.Settings.SettingNameEnum.NoScan));
        }

        private void OnStopping()
        {
            // Console info logging is enabled before the shutdown messages below are logged.
            ConsoleLogOutput.EnableConsoleInfoLog();
            logger.Info("HTTP server shutting down.");
            logger.Info("GalroRix shutting down.");
            // The hub is stopped before DisposeOfAllRedRats, so devices are disposed only after
            // the hub has stopped.
            rrHubController.Stop();
            RRUtil.DisposeOfAllRedRats();
        }

        private void OnStopped()
        {
            logger.Info("HTTP server stopped.");
        }

    }
}
