/*
 * Tests TCPTableExtractor's static helpers against hand-made table rows. Row fills only the local
 * port and owning process ID with meaningful values, the only fields a TcpProcessRecord keeps.
 * CheckIfRightPort must hold only when both ports are present with the same owner.
 * GetSessionIDFromPort must give -1 when no record has the port.
 */
using System.Collections.Generic;
using System.Net;
using ecarddispatcher;
using Xunit;

namespace ecarddispatcher.Tests
{
    public class TCPTableExtractorTests
    {
        private static TcpProcessRecord Row(ushort port, int pid)
        {
            return new TcpProcessRecord(IPAddress.Loopback, IPAddress.Loopback, port, 0, pid,
                MibTcpState.ESTABLISHED);
        }

        [Fact]
        public void CheckIfRightPort_AllowsOnlyBothPortsWithOneOwner()
        {
            Assert.True(TCPTableExtractor.CheckIfRightPort(5000, 5001,
                new List<TcpProcessRecord> { Row(5000, 12), Row(5001, 12) }));
            Assert.False(TCPTableExtractor.CheckIfRightPort(5000, 5001,
                new List<TcpProcessRecord> { Row(5000, 12), Row(5001, 13) }));
            Assert.False(TCPTableExtractor.CheckIfRightPort(5000, 5001,
                new List<TcpProcessRecord> { Row(5001, 12) }));
        }

        [Fact]
        public void GetSessionIDFromPort_IsMinusOneWhenNoRecordHasThePort()
        {
            Assert.Equal(-1, TCPTableExtractor.GetSessionIDFromPort(5000,
                new List<TcpProcessRecord> { Row(5001, 12) }));
        }
    }
}
