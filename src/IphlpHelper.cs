using System.Net;
using System.Runtime.InteropServices;

namespace ecarddispatcher
{
    /// <summary>
    /// Matches the native table layout: a count followed by rows in place. SizeConst = 1 declares
    /// only the first row, so the remaining rows must be read from the native buffer at computed
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCP6TABLE_OWNER_PID
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public MIB_TCP6ROW_OWNER_PID[] table;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public MIB_TCPROW_OWNER_PID[] table;
    }

    /// <summary>
    /// One row of MIB_TCPTABLE_OWNER_PID: six DWORDs. Addresses and ports are in network byte
    /// order; a port fills only the low two bytes of its DWORD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;

        public MibTcpState State => (MibTcpState)dwState;
        public IPAddress LocalAddress => new IPAddress(dwLocalAddr);
        public IPAddress RemoteAddress => new IPAddress(dwRemoteAddr);
        public ushort LocalPort => (ushort)IPAddress.NetworkToHostOrder((short)dwLocalPort);
        public ushort RemotePort => (ushort)IPAddress.NetworkToHostOrder((short)dwRemotePort);
        public int ProcessId => (int)dwOwningPid;
    }

    /// <summary>
    /// One row of MIB_TCP6TABLE_OWNER_PID, in the same byte orders as the IPv4 row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucLocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucRemoteAddr;
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
        public uint dwState;
        public uint dwOwningPid;

        public MibTcpState State => (MibTcpState)dwState;
        public IPAddress LocalAddress => new IPAddress(ucLocalAddr, dwLocalScopeId);
        public IPAddress RemoteAddress => new IPAddress(ucRemoteAddr, dwRemoteScopeId);
        public ushort LocalPort => (ushort)IPAddress.NetworkToHostOrder((short)dwLocalPort);
        public ushort RemotePort => (ushort)IPAddress.NetworkToHostOrder((short)dwRemotePort);
        public int ProcessId => (int)dwOwningPid;
    }

    /// <summary>
    /// Selects which table the extended TCP table query returns and so which structure its buffer
    /// holds; only the OWNER_PID classes match the structures above.
    /// </summary>
    public enum TcpTableClass
    {
        // Contains a table with listening TCP endpoints. The structure used to store the table is MIB_TCPTABLE.
        TCP_TABLE_BASIC_LISTENER = 0,
        //Contains a table with established TCP connections. The structure used to store the table is MIB_TCPTABLE.
        TCP_TABLE_BASIC_CONNECTIONS = 1,
        // Contains a table with all TCP endpoints. The structure used to store the table is MIB_TCPTABLE.
        TCP_TABLE_BASIC_ALL = 2,
        // Contains a table with listening TCP endpoints, with process IDs. The structure used to store the table is MIB_TCPTABLE_OWNER_PID.
        TCP_TABLE_OWNER_PID_LISTENER = 3,
        // Contains a table with established TCP connections, with process IDs. The structure used to store the table is MIB_TCPTABLE_OWNER_PID.
        TCP_TABLE_OWNER_PID_CONNECTIONS = 4,
        // Contains a table with all TCP endpoints, with process IDs. The structure used to store the table is MIB_TCPTABLE_OWNER_PID.
        TCP_TABLE_OWNER_PID_ALL = 5,
        // Contains a table with listening TCP endpoints, with process IDs and module information. The structure used to store the table is MIB_TCPTABLE_OWNER_MODULE.
        TCP_TABLE_OWNER_MODULE_LISTENER = 6,
        // Contains a table with established TCP connections, with process IDs and module information. The structure used to store the table is MIB_TCPTABLE_OWNER_MODULE.
        TCP_TABLE_OWNER_MODULE_CONNECTIONS = 7,
        // Contains a table with all TCP endpoints, with process IDs and module information. The structure used to store the table is MIB_TCPTABLE_OWNER_MODULE.
        TCP_TABLE_OWNER_MODULE_ALL = 8
    }

    /// <summary>
    /// Values follow the native TCP state numbering, which starts at 1; NONE = 0 does not come from
    /// that numbering.
    /// </summary>
    public enum MibTcpState
    {
        CLOSED = 1,
        LISTENING = 2,
        SYN_SENT = 3,
        SYN_RCVD = 4,
        ESTABLISHED = 5,
        FIN_WAIT1 = 6,
        FIN_WAIT2 = 7,
        CLOSE_WAIT = 8,
        CLOSING = 9,
        LAST_ACK = 10,
        TIME_WAIT = 11,
        DELETE_TCB = 12,
        NONE = 0
    }
}
