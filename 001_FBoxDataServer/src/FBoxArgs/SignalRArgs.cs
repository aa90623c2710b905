using System;

namespace FBoxDataServer.FBoxArgs
{
    /// <summary>
    /// A SignalR client's message about its connection, for display.
    /// </summary>
    public class SignalRArgs : EventArgs
    {
        public SignalRArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    public class GetBoxGroupArgs
    {
    }
}
