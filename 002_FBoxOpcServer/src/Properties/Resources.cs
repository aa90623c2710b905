using System.Drawing;
using System.Resources;

namespace FBoxOpcServer.Properties
{
    /// <summary>
    /// The program's images, read from Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("FBoxOpcServer.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap Exit
        {
            get { return (Bitmap)ResourceManager.GetObject("Exit"); }
        }

        internal static Bitmap Login
        {
            get { return (Bitmap)ResourceManager.GetObject("Login"); }
        }

        /// <summary>The tray icon.</summary>
        internal static Icon goIUf7XaXH()
        {
            return (Icon)ResourceManager.GetObject("TrayIcon");
        }
    }
}
