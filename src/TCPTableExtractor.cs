using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ecarddispatcher
{

	/// <summary>
	/// Reads the system TCP tables together with the owning process IDs, and maps local ports to
	/// Terminal Services session IDs.
	/// </summary>
	public class TCPTableExtractor
	{
		const int AF_INET = 2;    // IP_v4
		const int AF_INET6 = 23;  // IP_v6
		const uint NO_ERROR = 0;
		const uint ERROR_INSUFFICIENT_BUFFER = 122;

		#region DLLImports
		/// <summary>
		/// Each table is read in two calls. The first passes a null buffer to learn the size, and
		/// the second fills the buffer. If the table grows between the calls, the buffer is enlarged
		/// to the size the failed call gives and the fill is tried again.
		/// </summary>
		[DllImport("iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder,
		   int ulAf, TcpTableClass tableClass, uint reserved = 0);

		[DllImport("kernel32.dll")]
		static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

		[DllImport("kernel32.dll")]
		static extern uint WTSGetActiveConsoleSessionId();
		#endregion

		/// <summary>
		/// IPv4 is checked before IPv6, and the first matching row decides. The result is -1 when
		/// neither table has this local port, or when the owner's session cannot be read.
		/// </summary>
		public static int GetSessionIDFromPort(int port)
		{
			TcpProcessRecord ipv4record = GetIPv4RecordFromPort(port);
			if (ipv4record != null)
			{
				if (!ProcessIdToSessionId(Convert.ToUInt32(ipv4record.ProcessId), out var sessionId))
					return -1;
				return Convert.ToInt32(sessionId);
			}
			else
			{
				TcpProcessRecord ipv6record = GetIPv6RecordFromPort(port);
				if (ipv6record != null)
				{
					if (!ProcessIdToSessionId(Convert.ToUInt32(ipv6record.ProcessId), out var sessionIdv6))
						return -1;
					return Convert.ToInt32(sessionIdv6);
				}
				else
					return -1;
			}
		}

		/// <summary>
		/// The first record with this local port decides, and -1 stands for no record or an
		/// unreadable session. GetRecordsFromPorts lists IPv4 rows before IPv6 rows.
		/// </summary>
		public static int GetSessionIDFromPort(int port, List<TcpProcessRecord> records)
		{
			foreach (var record in records)
			{
				if (record.LocalPort == port)
				{
					if (!ProcessIdToSessionId(Convert.ToUInt32(record.ProcessId), out var sessionId))
						return -1;
					return Convert.ToInt32(sessionId);
				}
			}

			return -1;

		}


		/// <summary>
		/// Both ports must appear as local ports, and the last row seen for each must share a
		/// process ID. For example, 5000 owned by PID 12 and 5001 owned by PID 12 give true. When
		/// port equals remotePort, the else branch never runs, so the result is false.
		/// </summary>
		public static bool CheckIfRightPort(int port, int remotePort, List<TcpProcessRecord> records)
		{
			TcpProcessRecord portRecord = null;
			TcpProcessRecord remoteportRecord = null;
			foreach (var record in records)
			{
				if (record.LocalPort == port)
					portRecord = record;
				else if (record.LocalPort == remotePort)
					remoteportRecord = record;
			}
			return portRecord != null && remoteportRecord != null && portRecord.ProcessId == remoteportRecord.ProcessId;
		}

		public static List<TcpProcessRecord> GetRecordsFromPorts(int port, int remotePort)
		{
			var ipv4Records = GetIPv4RecordsFromPorts(new[] { port, remotePort });
			var ipv6Records = GetIPv6RecordsFromPorts(new[] { port, remotePort });
			var allRecords = new List<TcpProcessRecord>();
			allRecords.AddRange(ipv4Records);
			allRecords.AddRange(ipv6Records);
			return allRecords;
		}

		/// <summary>
		/// Returns the input ports that match no row in either table. Empty input gives an empty
		/// list.
		/// </summary>
		public static List<int> GetUnusedPorts(List<int> ports)
		{

			var unusedPorts = new List<int>(ports);
			var ipv4Records = GetIPv4RecordsFromPorts(ports.ToArray());
			foreach (var record in ipv4Records)
			{
				unusedPorts.Remove(record.LocalPort);
			}

			var ipv6Records = GetIPv6RecordsFromPorts(ports.ToArray());
			foreach (var record in ipv6Records)
			{
				unusedPorts.Remove(record.LocalPort);
			}

			return unusedPorts;
		}

		private static List<TcpProcessRecord> GetIPv4RecordsFromPorts(int[] ports)
		{
			// Set the size of the result to 0 in order to compute the correct size
			var portRecords = new List<TcpProcessRecord>();
			int bufferSize = 0;
			// Retrieve the required buffer size and put it in bufferSize.
			GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

			// Allocate the buffer based on the size retrieved above
			IntPtr tcpTablePointer = Marshal.AllocHGlobal(bufferSize);
			// The finally block also frees the buffer on the early return.
			try
			{
				uint result;
				while ((result =
					GetExtendedTcpTable(tcpTablePointer, ref bufferSize, true, AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL)) == ERROR_INSUFFICIENT_BUFFER)
					tcpTablePointer = Marshal.ReAllocHGlobal(tcpTablePointer, (IntPtr)bufferSize);
				if (result != NO_ERROR)
				{
					return new List<TcpProcessRecord>();
				}

				var tab =
					 (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePointer,
						typeof(MIB_TCPTABLE_OWNER_PID));
				// Rows lie back to back, each rowStructSize bytes long.
				var rowStructSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
				var numEntries = tab.dwNumEntries;
				// data pointer is 4 bytes after start to skip over the dwNumEntries field
				var rowPtr = (IntPtr)((Int64)tcpTablePointer + 4);
				for (int i = 0; i < numEntries; i++)
				{
					MIB_TCPROW_OWNER_PID record =
						 (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr,
							typeof(MIB_TCPROW_OWNER_PID));
					// A row is added once for every equal entry in `ports`, so passing the same
					// port twice yields duplicate records.
					foreach (var port in ports)
					{
						if (record.LocalPort == port)
							portRecords.Add(new TcpProcessRecord(record.LocalAddress, record.RemoteAddress,
								record.LocalPort,
								record.RemotePort, record.ProcessId, record.State));
					}
					rowPtr = (IntPtr)((Int64)rowPtr + rowStructSize);   // next entry
				}
			}
			finally
			{
				// Free the Memory
				Marshal.FreeHGlobal(tcpTablePointer);
			}
			return portRecords;
		}

		private static TcpProcessRecord GetIPv4RecordFromPort(int port)
		{
			var processRecords = GetIPv4RecordsFromPorts(new[] { port });
			if (processRecords.Count > 0)
				return processRecords[0];
			return null;
		}

		/// <summary>
		/// Same two-call pattern and row walk as the IPv4 version, using the IPv6 row layout.
		/// </summary>
		private static List<TcpProcessRecord> GetIPv6RecordsFromPorts(int[] ports)
		{
			var portRecords = new List<TcpProcessRecord>();
			int bufferSize = 0;
			GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET6,
				TcpTableClass.TCP_TABLE_OWNER_PID_ALL);
			IntPtr tcpTablePointer = Marshal.AllocHGlobal(bufferSize);
			try
			{
				uint result;
				while ((result = GetExtendedTcpTable(tcpTablePointer, ref bufferSize, true, AF_INET6,
						TcpTableClass.TCP_TABLE_OWNER_PID_ALL)) == ERROR_INSUFFICIENT_BUFFER)
					tcpTablePointer = Marshal.ReAllocHGlobal(tcpTablePointer, (IntPtr)bufferSize);
				if (result != NO_ERROR)
				{
					return new List<TcpProcessRecord>();
				}

				var tab =
					 (MIB_TCP6TABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePointer,
						typeof(MIB_TCP6TABLE_OWNER_PID));
				var rowStructSize = Marshal.SizeOf(typeof(MIB_TCP6ROW_OWNER_PID));
				var numEntries = tab.dwNumEntries;

				// data pointer is 4 bytes after start to skip over the dwNumEntries field
				var rowPtr = (IntPtr)((Int64)tcpTablePointer + 4);
				for (int i = 0; i < numEntries; i++)
				{
					MIB_TCP6ROW_OWNER_PID record =
						 (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(rowPtr,
							typeof(MIB_TCP6ROW_OWNER_PID));
					foreach (var port in ports)
					{
						if (record.LocalPort == port)
							portRecords.Add(new TcpProcessRecord(record.LocalAddress, record.RemoteAddress,
								record.LocalPort,
								record.RemotePort, record.ProcessId, record.State));
					}
					rowPtr = (IntPtr)((Int64)rowPtr + rowStructSize);   // next entry
				}
			}
			finally
			{
				Marshal.FreeHGlobal(tcpTablePointer);
			}

			return portRecords;
		}

		private static TcpProcessRecord GetIPv6RecordFromPort(int port)
		{
			var processRecords = GetIPv6RecordsFromPorts(new[] { port });
			if (processRecords.Count > 0)
				return processRecords[0];
			return null;
		}
	}
}
