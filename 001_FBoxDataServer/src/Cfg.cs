/*
 * Holds the client identifier and secret as compile-time string constants.
 */
namespace FBoxDataServer
{
    public class Cfg
    {
        public const string Roclient = "your-client-id";
        public const string ClientSecret = "your-client-secret";
    }
}
