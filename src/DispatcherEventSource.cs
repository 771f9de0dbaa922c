/*
 * Declares the service's event source. Each of its methods writes one event with a fixed ID,
 * level, keyword, task and opcode, so consumers can filter and group events. Callers write through
 * the shared Log instance: the service logs startup and shutdown, the registry code logs bindings,
 * removals and errors, and the session cleaner logs its schedule and runs. Every event goes to the
 * Operational channel, and each message template fills {0}, {1} and {2} from the method's
 * parameters in order.
 */
using System;
using System.Diagnostics.Tracing;

namespace ecarddispatcher
{
    /// <summary>
    /// Listeners find these events by the Name given here, not by the class name.
    /// </summary>
    [EventSource(Name = "DorteLioDispatcher")]
    internal sealed class DispatcherEventSource : EventSource
    {
        /// <summary>
        /// Every call site in the shown code writes through this single shared instance.
        /// </summary>
        public static DispatcherEventSource Log = new DispatcherEventSource();
        /// <summary>
        /// Each keyword is a distinct bit (1, 2, 4, 8, 16), so a listener can OR them into a mask;
        /// for example, 2 | 16 = 18 selects only web server and error events.
        /// </summary>
        public class Keywords
        {
            public const EventKeywords Debug = (EventKeywords)1;
            public const EventKeywords WebServer = (EventKeywords)2;
            public const EventKeywords Registry = (EventKeywords)4;
            public const EventKeywords SessionCleaner = (EventKeywords)8;
            public const EventKeywords Error = (EventKeywords)16;
        }

        public class Tasks
        {
            public const EventTask WebServer = (EventTask)1;
            public const EventTask SessionCleaner = (EventTask)2;
            public const EventTask RegistryHandler = (EventTask)3;
        }

        /// <summary>
        /// Custom opcodes must lie above the range the platform reserves for standard opcodes such
        /// as Start and Stop, and these values, from 50 upward, do.
        /// </summary>
        public class Opcodes
        {
            public const EventOpcode CleanJobExecuted = (EventOpcode)50;
            public const EventOpcode SessionRemoved = (EventOpcode)51;
            public const EventOpcode CleanNotNecessary = (EventOpcode)52;
            public const EventOpcode HttpRequest = (EventOpcode)61;
            public const EventOpcode HttpResponse = (EventOpcode)62;
            public const EventOpcode HttpRedirect = (EventOpcode)63;
        }



        /// <summary>
        /// Each Event ID must equal the number passed to WriteEvent in the method body, so changing
        /// one means changing the other.
        /// </summary>
        [Event(10, Message = "The dispatcher service was started.", Level = EventLevel.Informational,
            Channel = EventChannel.Operational)]
        public void Startup()
        {
            WriteEvent(10);
        }

        [Event(20, Message = "The dispatcher service was stopped.", Level = EventLevel.Informational,
            Channel = EventChannel.Operational)]
        public void Shutdown()
        {
            WriteEvent(20);
        }

        /// <summary>
        /// Callers pass the exception already formatted with Exception.ToString, so the stack trace
        /// reaches the log as plain text.
        /// </summary>
        [Event(30, Message = "An error occured: {0}", Level = EventLevel.Error,
            Keywords = Keywords.Error,
            Channel = EventChannel.Operational)]
        public void Error(string ex)
        {
            WriteEvent(30, ex);
        }

        /// <summary>
        /// Although it carries the Debug keyword, this event is logged at Informational level, so
        /// filtering by level alone won't separate it from the other informational events.
        /// </summary>
        [Event(40, Message = "Debug information: {0}", Level = EventLevel.Informational,
            Keywords = Keywords.Debug,
            Channel = EventChannel.Operational)]
        public void Information(string msg)
        {
            WriteEvent(40, msg);
        }

        /// <summary>
        /// Together with the Stop opcode on event 54 under the same task, this Start marks the web
        /// server's lifetime.
        /// </summary>
        [Event(50, Message = "The web server was started and is now listening on port {0}.",
            Level = EventLevel.Informational,
            Keywords = Keywords.WebServer,
            Channel = EventChannel.Operational,
            Opcode = EventOpcode.Start, Task = Tasks.WebServer)]
        public void StartServer(int port)
        {
            WriteEvent(50, port);
        }

        [Event(51, Message = "An HTTP Request with URI \"{0}\" and HTTP method {1} was received from {2}.",
            Level = EventLevel.Informational,
            Keywords = Keywords.WebServer,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.HttpRequest, Task = Tasks.WebServer)]
        public void Request(string uri, string httpMethod, string sender)
        {
            WriteEvent(51, uri, httpMethod, sender);
        }

        /// <summary>
        /// WriteEvent receives msg, httpStatus and recipient in the order of {0}, {1} and {2}, so
        /// reordering the parameters without reordering the call would mislabel the payload.
        /// </summary>
        [Event(52, Message = "An HTTP Response with message \"{0}\" and HTTP status {1} was send to {2}.",
            Level = EventLevel.Informational,
            Keywords = Keywords.WebServer,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.HttpResponse, Task = Tasks.WebServer)]
        public void Response( string msg, int httpStatus, string recipient)
        {
            WriteEvent(52, msg, httpStatus, recipient);
        }

        [Event(53, Message = "An HTTP Redirect to URL \"{0}\" was send to {1}.",
            Level = EventLevel.Informational,
            Keywords = Keywords.WebServer,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.HttpRedirect, Task = Tasks.WebServer)]
        public void Redirect( string redirectUrl, string recipient)
        {
            WriteEvent(53, redirectUrl, recipient);
        }

        [Event(54, Message = "The web server was stopped.",
            Level = EventLevel.Informational,
            Keywords = Keywords.WebServer,
            Channel = EventChannel.Operational,
            Opcode = EventOpcode.Stop, Task = Tasks.WebServer)]
        public void StopServer()
        {
            WriteEvent(54);
        }

        /// <summary>
        /// The interval is in seconds, because SessionCleaner builds its timer period from the same
        /// value with TimeSpan.FromSeconds.
        /// </summary>
        [Event(60, Message = "The Session cleaner task has been scheduled for every {0} seconds.",
            Level = EventLevel.Informational,
            Keywords = Keywords.SessionCleaner,
            Channel = EventChannel.Operational,
            Opcode = EventOpcode.Start, Task = Tasks.SessionCleaner)]
        public void CleanJobScheduled(long interval)
        {
            WriteEvent(60, interval);
        }

        /// <summary>
        /// Each timer tick writes this event first, then one event 62 per binding actually deleted,
        /// or event 63 when no session needed removing.
        /// </summary>
        [Event(61, Message = "Session cleaner is executed.",
            Level = EventLevel.Informational,
            Keywords = Keywords.SessionCleaner,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.CleanJobExecuted, Task = Tasks.SessionCleaner)]
        public void CleanJobExecuted()
        {
            WriteEvent(61);
        }


        [Event(62, Message = "The session with ID \"{0}\" has been removed from the registry.",
            Level = EventLevel.Informational,
            Keywords = Keywords.SessionCleaner,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.SessionRemoved, Task = Tasks.SessionCleaner)]
        public void RemoveSession(String sessionid)
        {
            WriteEvent(62, sessionid);
        }

        [Event(63, Message = "No session cleaning was necessary.",
            Level = EventLevel.Informational,
            Keywords = Keywords.SessionCleaner,
            Channel = EventChannel.Operational,
            Opcode = Opcodes.CleanNotNecessary, Task = Tasks.SessionCleaner)]
        public void CleanNotNecessary()
        {
            WriteEvent(63);
        }

        [Event(64, Message = "The Session cleaner task has been stopped.",
            Level = EventLevel.Informational,
            Keywords = Keywords.SessionCleaner,
            Channel = EventChannel.Operational,
            Opcode = EventOpcode.Stop, Task = Tasks.SessionCleaner)]
        public void CleanJobStopped()
        {
            
            WriteEvent(64);
        }

        /// <summary>
        /// With no Opcode given, this event takes the default Info opcode within the
        /// RegistryHandler task.
        /// </summary>
        [Event(70, Message = "A new port binding from SessionID \"{0}\" to port {1} was registered.",
            Level = EventLevel.Informational,
           Keywords = Keywords.Registry,
           Channel = EventChannel.Operational,
           Task = Tasks.RegistryHandler)]
        public void CreateNewBinding(string sessionid, int port)
        {
            WriteEvent(70, sessionid, port);
        }



    }
}
