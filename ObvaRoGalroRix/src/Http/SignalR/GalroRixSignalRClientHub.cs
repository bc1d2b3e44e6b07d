/*
 * SignalR hub that the web UI connects to. It only logs connections and disconnections; log
 * messages are pushed to clients from outside the hub, through IHubContext, by SignalRLogger.
 */
using Microsoft.AspNetCore.SignalR;
using NLog;
using System;
using System.Threading.Tasks;

namespace ObvaRo.GalroRix.Http.SignalR
{
    public class GalroRixSignalRClientHub : Hub<IGalroRixSignalRClient>
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override async Task OnConnectedAsync()
        {
            logger.Info("Have signalR connection to web UI.");
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? ex)
        {
            logger.Info("Disconnected from web UI: " + ex?.Message);
            await base.OnDisconnectedAsync(ex);
        }
    }
}
