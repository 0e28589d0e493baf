/*
 * Uses the Windows Restart Manager to list the processes holding a file open. GetLockingProcesses
 * starts a session, registers the one path, and calls RmGetList twice: once with no buffer to
 * learn how many entries exist, then with a buffer of that size. It formats each entry as a name
 * with its pid. The session is ended in finally whenever it was started, and any failure yields
 * whatever was collected so far, usually an empty list. GetNamedLockingProcesses filters and trims
 * that output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Which processes hold a file open, via the Restart Manager API - "held by: GameClient.exe (pid 1234), Discord.exe (pid 99)"
    /// turns an opaque install failure into something a player can act on.
    /// </summary>
    public static class FileLockInfo
    {
        /// <summary>
        /// These lengths size the inline strings of the marshalled structs; they must match the
        /// native layout or every field after them is misread.
        /// </summary>
        const int SessionKeyLength = 33; // CCH_RM_SESSION_KEY + 1
        const int MaxAppName = 256;      // CCH_RM_MAX_APP_NAME + 1
        const int MaxServiceName = 64;   // CCH_RM_MAX_SVC_NAME + 1
        /// <summary>
        /// RmGetList returns this when the supplied buffer is too small, which is the expected
        /// answer to the sizing call.
        /// </summary>
        const int ErrorMoreData = 234;
        /// <summary>
        /// Prefix of entries that have neither an application nor a service name;
        /// GetNamedLockingProcesses drops these.
        /// </summary>
        const string PidOnly = "pid ";

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint sessionHandle, int sessionFlags, System.Text.StringBuilder sessionKey);

        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames,
            uint applicationCount, UniqueProcess[] applications, uint serviceCount, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint sessionHandle, out uint procInfoNeeded, ref uint procInfoCount,
            [In, Out] ProcessInfo[] processInfo, ref uint rebootReasons);

        /// <summary>Only the holders with a name, without the " (pid N)" suffix.</summary>
        public static List<string> GetNamedLockingProcesses(string path)
        {
            return GetLockingProcesses(path)
                .Where(holder => !holder.StartsWith(PidOnly, StringComparison.Ordinal))
                .Select(holder =>
                {
                    // For "Discord.exe (pid 99)" the cut is 11, which gives "Discord.exe". A cut
                    // of -1 (no suffix) or 0 keeps the string whole.
                    int cut = holder.LastIndexOf(" (pid ", StringComparison.Ordinal);
                    return cut <= 0 ? holder : holder.Substring(0, cut);
                })
                .ToList();
        }

        /// <summary>Process names holding the file, "name (pid N)". Empty when nobody owns it or the API is unavailable.</summary>
        public static List<string> GetLockingProcesses(string path)
        {
            var holders = new List<string>();
            // With no path, no Restart Manager session is opened.
            if (string.IsNullOrEmpty(path)) return holders;

            uint handle = 0;
            bool started = false;
            try
            {
                var key = new System.Text.StringBuilder(SessionKeyLength);
                // A nonzero return is an error; started is still false, so finally does not call
                // RmEndSession.
                if (RmStartSession(out handle, 0, key) != 0) return holders;
                started = true;

                // Registers one file, with no applications and no services.
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0) return holders;

                uint needed = 0, count = 0, reasons = 0;
                // The sizing call passes a null buffer with count 0. A return of 0 means no
                // holders, and anything other than ERROR_MORE_DATA with a positive count ends here
                // with an empty list.
                int status = RmGetList(handle, out needed, ref count, null, ref reasons);
                if (status != ErrorMoreData || needed == 0) return holders;

                count = needed;
                var info = new ProcessInfo[count];
                // If more holders appeared between the two calls, this call fails again and the
                // list stays empty.
                if (RmGetList(handle, out needed, ref count, info, ref reasons) != 0) return holders;

                // count now holds the number of entries actually written by the second call.
                for (uint index = 0; index < count; index++)
                {
                    string name = (info[index].ApplicationName ?? string.Empty).Trim();
                    // Name order: application name, then service short name, then a bare "pid
                    // 1234".
                    if (name.Length == 0) name = (info[index].ServiceShortName ?? string.Empty).Trim();
                    if (name.Length == 0) name = PidOnly + info[index].Process.ProcessId;
                    else name += " (pid " + info[index].Process.ProcessId + ")";
                    holders.Add(name);
                }
            }
            catch { /* the hint is best-effort; the failure itself is what matters */ }
            finally
            {
                // The session is ended only if RmStartSession succeeded; errors while ending it
                // are swallowed.
                if (started) { try { RmEndSession(handle); } catch { } }
            }
            return holders;
        }

        // RM_UNIQUE_PROCESS from restartmanager.h.
        [StructLayout(LayoutKind.Sequential)]
        struct UniqueProcess
        {
            /// <summary>
            /// Mirrors RM_UNIQUE_PROCESS; sequential layout means the field order must follow the
            /// native struct.
            /// </summary>
            public int ProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ProcessInfo
        {
            /// <summary>
            /// Mirrors RM_PROCESS_INFO. ByValTStr with the Unicode charset stores the names as
            /// fixed inline UTF-16 arrays, and the BOOL field is marshalled as a 4-byte bool.
            /// </summary>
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
    }
}
