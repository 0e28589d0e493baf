/*
 * Asks the Windows Restart Manager which processes hold a file open and returns readable names for
 * them. GetLockingProcesses opens a session and registers the one path. It then calls RmGetList
 * twice, first to learn the count and then to fill an array, and formats each entry. The session
 * is ended in finally whenever it was started. Each failure returns the names collected so far,
 * which is an empty list at every early return.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Calvomex.ModManager.Services.Diagnostics;

/// <summary>
/// Names whichever process holds a file open, via the Restart Manager API. "File is locked"
/// is unactionable without knowing the holder.
/// </summary>
public static class FileLockInfo
{
	/// <summary>
	/// These sizes must match the native struct and key buffers, or marshalling reads the wrong
	/// bytes.
	/// </summary>
	private const int SessionKeyLength = 33; // CCH_RM_SESSION_KEY + 1
	private const int MaxAppName = 256;      // CCH_RM_MAX_APP_NAME
	private const int MaxServiceName = 64;   // CCH_RM_MAX_SVC_NAME
	private const int ErrorMoreData = 234;

	[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
	private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, System.Text.StringBuilder sessionKey);

	[DllImport("rstrtmgr.dll")]
	private static extern int RmEndSession(uint sessionHandle);

	[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
	private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames,
		uint applicationCount, UniqueProcess[] applications, uint serviceCount, string[] serviceNames);

	[DllImport("rstrtmgr.dll")]
	private static extern int RmGetList(uint sessionHandle, out uint procInfoNeeded, ref uint procInfoCount,
		[In, Out] ProcessInfo[] processInfo, ref uint rebootReasons);

	/// <summary>
	/// Field order and fixed string lengths must mirror the native process-info layout exactly,
	/// because the array is filled by native code.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct ProcessInfo
	{
		public UniqueProcess Process;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxAppName)]
		public string ApplicationName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxServiceName)]
		public string ServiceShortName;

		public int ApplicationType;
		public uint AppStatus;
		public uint SessionId;
		[MarshalAs(UnmanagedType.Bool)]
		public bool Restartable;
	}

	private struct UniqueProcess
	{
		public int ProcessId;
		public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
	}

	/// <summary>Processes holding <paramref name="path"/> open, e.g. "WorldOfTanks (pid 1234)".</summary>
	public static List<string> GetLockingProcesses(string path)
	{
		var holders = new List<string>();
		if (string.IsNullOrEmpty(path))
		{
			return holders;
		}

		uint handle = 0;
		// Tracks whether RmEndSession is owed; the handle value alone cannot show that a session
		// started.
		var sessionOpen = false;
		try
		{
			var key = new System.Text.StringBuilder(SessionKeyLength);
			if (RmStartSession(out handle, 0, key) != 0)
			{
				return holders;
			}

			sessionOpen = true;

			// Registers just this one file, with no applications or services.
			if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
			{
				return holders;
			}

			uint needed = 0, returned = 0, reasons = 0;
			// First call sizes the buffer: it fails with ERROR_MORE_DATA and reports the count
			if (RmGetList(handle, out needed, ref returned, null!, ref reasons) != ErrorMoreData || needed == 0)
			{
				return holders;
			}

			// returned tells the second call the array capacity. If more holders appeared between
			// the calls, the call does not return 0 and an empty list comes back.
			returned = needed;
			var info = new ProcessInfo[returned];
			if (RmGetList(handle, out needed, ref returned, info, ref reasons) != 0)
			{
				return holders;
			}

			// After the second call, returned is the number of entries actually filled.
			for (var i = 0; i < returned; i++)
			{
				// The application name is preferred, then the service name. Example: a named app
				// with pid 1234 gives "Name (pid 1234)"; with neither name the entry is just "pid
				// 1234".
				var name = info[i].ApplicationName;
				if (string.IsNullOrEmpty(name))
				{
					name = info[i].ServiceShortName;
				}

				if (string.IsNullOrEmpty(name))
				{
					name = "pid " + info[i].Process.ProcessId;
				}
				else
				{
					name += " (pid " + info[i].Process.ProcessId + ")";
				}

				holders.Add(name);
			}
		}
		catch
		{
			// Diagnostics only - a lookup failure must never change the outcome of the original error
		}
		finally
		{
			if (sessionOpen)
			{
				try
				{
					// Failures while ending the session are swallowed so cleanup cannot throw out
					// of the lookup.
					RmEndSession(handle);
				}
				catch
				{
				}
			}
		}

		return holders;
	}
}
