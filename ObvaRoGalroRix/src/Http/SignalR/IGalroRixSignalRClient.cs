/*
 * Client method that the server calls to push one log entry.
 */
using System.Threading.Tasks;

namespace ObvaRo.GalroRix.Http.SignalR
{
    public interface IGalroRixSignalRClient
    {
        Task LogMessage(SignalRLogger.LogQueueEntry entry);
    }
}
