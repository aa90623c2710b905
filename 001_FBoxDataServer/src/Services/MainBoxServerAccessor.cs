namespace FBoxDataServer.Services
{
    /// <summary>
    /// Calls the main server the way BoxServerAccessor calls a box server; the main server needs
    /// no client id.
    /// </summary>
    public class MainBoxServerAccessor : BoxServerAccessor
    {
        public MainBoxServerAccessor(TokenManager tokenManager, string mainServerUrl, LogManager logManager, string accessToken)
            : base(tokenManager, mainServerUrl, string.Empty, logManager, accessToken)
        {
        }
    }
}
