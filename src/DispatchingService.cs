/*
 * Windows service that, on start, sets the dispatcher mode flag, logs startup and starts the web
 * server, and on stop halts the server and logs shutdown.
 */
using System.ServiceProcess;

namespace ecarddispatcher
{
    public class DispatchingService : ServiceBase
    {
        public static string MyServiceName = "LT_Dispatcher";

        private WebServer server;

        public DispatchingService()
        {
            // RegistryHandler keeps its session bindings under the service key of this same name,
            // so the two must stay equal.
            ServiceName = MyServiceName;
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            RegistryHandler.SetDispatcherMode(true);
            DispatcherEventSource.Log.Startup();
            server = new WebServer();
            server.Start();
        }

        protected override void OnStop()
        {
            server.Stop();
            DispatcherEventSource.Log.Shutdown();
        }
    }
}
