/*
 * Checks and records which local port belongs to the Windows session owning a TCP connection,
 * answering with HTTP-style status codes.
 */
namespace ecarddispatcher
{
    public class DispatcherService
    {
        /// <summary>
        /// Returns 404 when the port has no row or its session can't be read, 403 when port and
        /// remotePort aren't held by one process, and otherwise 204 once the binding is stored.
        /// </summary>
        public int Register(int port, int remotePort)
        {
            var processes = TCPTableExtractor.GetRecordsFromPorts(port, remotePort);
            var sessionID = TCPTableExtractor.GetSessionIDFromPort(port, processes);
            if (sessionID < 0)
                return 404;
            if (!TCPTableExtractor.CheckIfRightPort(port, remotePort, processes))
                return 403;
            RegistryHandler.RegisterNewBinding(sessionID.ToString(), port);

            return 204;
        }

        public int GetNewListeningPort(int remotePort)
        {
            var sessionID = TCPTableExtractor.GetSessionIDFromPort(remotePort);
            return RegistryHandler.GetPortFromSessionID(sessionID.ToString());
        }
    }
}
