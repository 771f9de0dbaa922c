using System.Net;

namespace ecarddispatcher
{
    /// <summary>
    /// One TCP table row, IPv4 or IPv6, with the ID of the process that owns it.
    /// </summary>
    public class TcpProcessRecord
    {
        public ushort LocalPort { get; }
        public int ProcessId { get; }

        public TcpProcessRecord(IPAddress localAddress, IPAddress remoteAddress, ushort localPort,
            ushort remotePort, int processId, MibTcpState state)
        {
            LocalPort = localPort;
            ProcessId = processId;
        }
    }
}
