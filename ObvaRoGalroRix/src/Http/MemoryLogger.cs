/*
 * Keeps recent log messages in a process-wide in-memory queue so they can be read back later. Log
 * appends an entry with a running Id under logQueueLock, and readers take array copies under the
 * same lock. A timer trims the queue every five seconds to the newest 500 entries, so between
 * purges the queue can grow past that size.
 */
using ObvaRo.GalroRix.Controllers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ObvaRo.GalroRix.Http
{
    public class MemoryLogger
    {
        public const int timerPeriod = 5000;
        public const int queueMaxSize = 500;

        public static MemoryLogger instance;
        private static object instanceLock;
        /// <summary>
        /// Gives each entry its Id. It is only incremented under logQueueLock, so Ids start at 0
        /// and rise by one in enqueue order.
        /// </summary>
        private static int messageCount;

        private Timer queuePurgeTimer;
        private readonly object logQueueLock = new object();
        private readonly Queue<LogQueueEntry> logQueue = new Queue<LogQueueEntry>();
        
        private MemoryLogger()
        {
            // The purge timer first fires after 5000 ms and then every 5000 ms.
            queuePurgeTimer = new Timer(PurgeLogQueue, null, timerPeriod, timerPeriod);
        }


        /// <summary>
        /// EnsureInitialized creates instanceLock if needed and builds the logger on first access.
        /// Concurrent first callers therefore share one instance and one purge timer.
        /// </summary>
        public static MemoryLogger Instance => LazyInitializer.EnsureInitialized(ref instance, ref instanceLock, () => new MemoryLogger());


        public static void Log(string timestamp, string level, string message)
        {
            Instance.StoreInQueue(timestamp, level, message);
        }


        private void StoreInQueue(string timestamp, string level, string message)
        {
            lock (logQueueLock)
            {
                logQueue.Enqueue(new LogQueueEntry { Id = messageCount, Timestamp = timestamp, Level = level, Message = message });
                messageCount++;
            }
        }

        public LogQueueEntry[] GetLogEntries()
        {
            lock (logQueueLock)
            {
                // Copy the queue immediately
                return logQueue.ToArray();
            }
        }

        /// <summary>
        /// Returns only entries whose Id is at least from. A caller can pass its last seen Id plus
        /// one to fetch only newer messages; from = 120 gives Ids 120 onward that are still queued.
        /// </summary>
        public LogQueueEntry[] GetLogEntries(int from)
        {
            lock (logQueueLock)
            {
                // Copy the queue immediately
                return logQueue.Where(m => m.Id >= from).ToArray();
            }
        }

        // Periodically purge the the log queue
        private void PurgeLogQueue(object o)
        {
            lock (logQueueLock)
            {
                // Dequeue drops the oldest entry first, so with 530 entries the 30 oldest go and
                // the newest 500 remain.
                while (logQueue.Count > queueMaxSize)
                    logQueue.Dequeue();
            }
        }

        public struct LogQueueEntry
        {
            public int Id { get; set; }
            public string Timestamp { get; set; }
            public string Level { get; set; }
            public string Message { get; set; }
        }
    }
}
