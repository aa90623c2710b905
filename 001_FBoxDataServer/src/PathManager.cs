/*
 * Computes, once per process, the application folder and the log, refresh token and user info
 * locations under the local application data folder. Path segments come from a lookup by numeric
 * id.
 */
using System;
using System.IO;

namespace FBoxDataServer
{
    public class PathManager
    {
        public static readonly string AppLocalBaseDir;

        // base of log、refresh token、userinfo
        public static readonly string LogBaseDir;
        public static readonly string RefreshTokenStorePath;
        public static readonly string RefreshTokenFile;
        public static readonly string UserInfoFile;

        /// <summary>
        /// The static constructor fills every field before any of them is first read.
        /// </summary>
        static PathManager()
        {
            // The looked-up text serves as the format string, and the product name is inserted
            // into it.
            AppLocalBaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), string.Format(LookupString(906), Constants.ProductNameWithoutSpace));
            // Constants.OpcLogPath is swapped for an empty segment when null, and the looked-up
            // text becomes a separate segment.
            LogBaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.OpcLogPath ?? "", LookupString(916));
            // Here and in the next two lines, Constants.OpcLogPath and the looked-up text are
            // joined into one segment by plain concatenation.
            RefreshTokenStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.OpcLogPath + LookupString(928));
            RefreshTokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.OpcLogPath + LookupString(944));
            UserInfoFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.OpcLogPath + LookupString(982));
        }

        private static string LookupString(int id)
        {
            // The id is passed to Resources.StringResources.b3bcdopwY2, and its result is cast to
            // string.
            return (string)Resources.StringResources.b3bcdopwY2(id);
        }
    }
}
