/*
 * Native layout receiving handles and ids of a newly created process.
 */
using System;
using System.Security;

namespace LowIntegrity {
	internal struct PROCESS_INFORMATION
	{
		public IntPtr hProcess;
		public IntPtr hThread;
		public Int32 dwProcessId;
		public Int32 dwThreadId;
	}
}
