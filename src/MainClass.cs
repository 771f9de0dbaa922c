/*
 * Entry point that hands control to the service control manager through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace ecarddispatcher
{
    internal class MainClass
    {
        public static void Main(string[] args)
        {
            ServiceBase.Run(new DispatchingService());
        }
    }
}
