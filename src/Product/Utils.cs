/*
 * Builds three folder paths: the machine-wide log folder, the per-user data folder, and the
 * per-user log folder nested under it as Logs. Also gives a text name for the process
 * architecture.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Product
{
    internal static class Utils
    {
        public static string AppLogFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENVIVIO", "Logs");
            }
        }

        public static string UserFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENVIVIO");
            }
        }

        public static string UserLogFilePath
        {
            get
            {
                return Path.Combine(UserFilePath, "Logs");
            }
        }

        /// <summary>
        /// The architecture the process runs as.
        /// </summary>
        public static string ServiceProcessTypeString()
        {
            // Gives the enum member's name, such as X64 or Arm64.
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }
}
