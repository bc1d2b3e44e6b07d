using System.Threading.Tasks;

namespace ObvaRo.GalroRix.Http.SignalR
{
    /// <summary>
    /// Interface describing the services sent by GalroRix to the clients.  
    /// </summary>
    public interface IGalroRixSignalRClient
    {
        /// <summary>
        /// Log message is sent to the clients to be logged on their console. 
        /// </summary>
        /// <param name="logMessage">Log message to send.</param>        
        Task LogMessage(SignalRLogger.LogQueueEntry logMessage);
       
    }    
}
