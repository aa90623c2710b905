/*
 * Names four lifecycle states of a SignalR client connection, from connecting to disconnected.
 */
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using Microsoft.AspNet.SignalR.Client;

namespace FBoxDataServer
{
    /// <summary>
    /// SignalR连接状态
    /// </summary>
    public enum SignalRState
    {
        /// <summary>
        /// Implicitly 0, so an uninitialised SignalRState reads as Connecting.
        /// </summary>
        Connecting,
        Connected,
        Reconnecting,
        Disconnected
    }
}
