/*
 * Turns a SignalR client connection state into a short Chinese status label for display, with one
 * label for each of the four named states.
 */
using Microsoft.AspNet.SignalR.Client;
using System;

namespace FBoxDataServer
{
    public class SignalRStatueConvert
    {
        public static string Convert(Microsoft.AspNet.SignalR.Client.ConnectionState connectionState)
        {
            string res = "";
            switch (connectionState)
            {
                case ConnectionState.Connected: res = "已连接"; break;
                case ConnectionState.Reconnecting: res = "重试连接中"; break;
                case ConnectionState.Connecting: res = "正连接中"; break;
                case ConnectionState.Disconnected: res = "未连接"; break;
                // Values outside the four named states get one fixed English fallback text.
                default: res = "NOT kown State: "; break;
            }
            return res;
        }

    }
}
