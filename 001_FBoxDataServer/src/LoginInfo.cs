namespace FBoxDataServer
{
    /// <summary>
    /// Names shared by the requests that identify this client to the servers.
    /// </summary>
    public static class LoginInfo
    {
        /// <summary>
        /// Request header that carries the client id.
        /// </summary>
        public const string ClientHead = "X-OneBox-Identity";
    }
}
