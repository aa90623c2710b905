/*
 * Holds shared settings, two read from configuration and one built from fixed text, all set once
 * by the static constructor before any field is first read.
 */
namespace FBoxDataServer
{
    public class Constants
    {
        public static string CompanyName;
        public static string ProductNameWithoutSpace;
        public static string OpcLogPath;
        static Constants()
        {
            CompanyName = NewLife.Configuration.Config.GetConfig<string>("Server.CompanyName");
            ProductNameWithoutSpace = "JaltaLin" + ".FBoxDataServer";
            OpcLogPath = NewLife.Configuration.Config.GetConfig<string>("Opc.Log.Folder");
        }
    }
}
