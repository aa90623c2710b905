using System;
using System.Reflection;

namespace FBoxOpcServer.Helper
{
    public static class CommonUtil
    {
        /// <summary>
        /// The running program's version, as shown in window titles.
        /// </summary>
        public static string CoreAppVersion
        {
            get { return " V" + Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }

    /// <summary>
    /// Tells which Windows version the program runs on.
    /// </summary>
    public static class JudgeOsSystem
    {
        private static bool IsWindows(int major, int minor)
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == major && os.Version.Minor == minor;
        }

        public static bool IsWindows2000 { get { return IsWindows(5, 0); } }

        public static bool IsWindowsXp { get { return IsWindows(5, 1); } }

        public static bool IsWindows2003 { get { return IsWindows(5, 2); } }
    }
}
