/*
 * Declares advapi32 event-log imports: OpenEventLog yields the handle that BackupEventLog copies
 * to a file and CloseEventLog releases.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvivio.Diagnostics
{
    public static class NativeMethods
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool BackupEventLog(IntPtr hEventLog, string backupFile);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseEventLog(IntPtr hEventLog);

        /// <summary>
        /// Without a CharSet, strings marshal as ANSI; on failure the handle is IntPtr.Zero, with
        /// the error available from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenEventLog(String lpUNCServerName, String lpSourceName);
    }
}
