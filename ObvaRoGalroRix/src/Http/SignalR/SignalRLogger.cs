/*
 * Forwards log lines to every connected SignalR client. The most recently constructed instance is
 * kept in a static field, so callers use the static Log without holding a reference. Calls made
 * before any instance exists are dropped. Each entry gets a running id and is sent from a pool
 * thread through a hub context taken from a fresh scope, so Log never waits for delivery, and
 * entries may reach clients out of order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.SignalR;

namespace ObvaRo.GalroRix.Http.SignalR
{
    public class SignalRLogger : IHostedService
    {
        public struct LogQueueEntry
        {
            public int Id { get; set; }
            public string Timestamp { get; set; }
            public string Level { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Running entry id, starting at 0 and increased once per entry.
        /// </summary>
        private int messageCount;

        private static SignalRLogger instance = null!;
        private readonly IServiceProvider serviceProvider;

        public SignalRLogger(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            instance = this;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public static void Log(string timestamp, string level, string message)
        {
            instance?.LogToClients(timestamp, level, message);
        }

        private void LogToClients(string timestamp, string level, string message)
        {
            var logEntry = new LogQueueEntry
            {
                Id = messageCount,
                Timestamp = timestamp,
                Level = level,
                Message = message
            };
            messageCount++;

            Task.Run(async () =>
            {
                // A new scope is created for each message, and it is disposed after the send to
                // all clients completes.
                using var scope = serviceProvider.CreateScope();
                var hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<GalroRixSignalRClientHub, IGalroRixSignalRClient>>();
                await hubContext.Clients.All.LogMessage(logEntry);
            });
        }
    }
}
