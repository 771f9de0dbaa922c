/*
 * Periodically removes registry bindings whose ports no longer appear in any TCP table row. A
 * System.Threading.Timer calls the static Clean on a thread-pool thread. Clean pulls all bindings
 * from RegistryHandler, asks TCPTableExtractor which of their ports are unused, and deletes the
 * matching session IDs.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ecarddispatcher
{
    public class SessionCleaner
    {
        private Timer Timer;
        private long Interval;

        public SessionCleaner(long interval)
        {
            Interval = interval;
        }

        public void StartCleanTask()
        {
            // The 1 ms due time runs the first clean almost at once, and later runs follow every
            // Interval seconds.
            Timer = new Timer(Clean, null, TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(Interval));
            DispatcherEventSource.Log.CleanJobScheduled(Interval);
        }

        public void StopCleanTask()
        {
            if (Timer != null)
            {
                //cancel the timer
                Timer.Change(Timeout.Infinite, Timeout.Infinite);
                //timer object should always be disposed when it is no longer used 
                //to provide a means for the garbage collectors to collect the timer object
                Timer.Dispose();
                Timer = null;
                DispatcherEventSource.Log.CleanJobStopped();
            }
        }

        private static void Clean(object state)
        {
            DispatcherEventSource.Log.CleanJobExecuted();

            var ports = RegistryHandler.GetAllRegisteredPorts();
            var unusedPorts = TCPTableExtractor.GetUnusedPorts(new List<int>(ports.Keys));
            var sessionids = new List<string>();
            foreach (var unusedPort in unusedPorts)
            {
                string sessionid;
                // Example: with bindings "2"→50000 and "3"→50001 and only 50000 in a TCP row, the
                // unused list is [50001], so session "3" is removed.
                if (ports.TryGetValue(unusedPort, out sessionid))
                {
                    sessionids.Add(sessionid);
                }
            }

            if (sessionids.Count > 0)
                RegistryHandler.RemoveBindings(sessionids);
            else
                DispatcherEventSource.Log.CleanNotNecessary();
        }
    }
}
