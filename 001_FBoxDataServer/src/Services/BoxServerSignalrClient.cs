/*
 * Keeps one SignalR hub connection alive from a long-running background task and turns hub
 * callbacks and connection changes into .NET events. The constructor starts ConnectionLoop, which
 * blocks on an AutoResetEvent until StartConnection or a closed connection signals it. It then
 * gets a token if needed, rebuilds the HubConnection, wires handlers and starts it. A failed start
 * sleeps 20 seconds and signals itself, so retries go on without outside calls. The loop and the
 * error handler share dIsTokenExpire: a message containing "401" marks the token stale, so the
 * next attempt asks TokenManager for a new one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using NewLife.Configuration;
using System.Net;
using FBoxDataServer.FBoxArgs;
using FBoxDataServer.Entity;

namespace FBoxDataServer.Services
{
    public class BoxServerSignalrClient
    {
        private readonly string dSignalrUrl;
        private HubConnection dHubConnection;
        private readonly TokenManager dTokenManager;
        private IHubProxy dHubProxyVar { get; set; }
        private readonly string dClientId;
        private readonly LogManager dLogManager;
        private string dBearToken;
        private IClientTransport dTransport;
        /// <summary>
        /// StartConnection, DoCloseConnect and the retry path all signal this. Each Set wakes
        /// ConnectionLoop for one attempt, and several Sets made while nothing is waiting count as
        /// one.
        /// </summary>
        private readonly AutoResetEvent dAutoResetEvent;
        /// <summary>
        /// Starts true, so the first attempt always calls GetToken, even though the constructor has
        /// already copied AccessToken into dBearToken.
        /// </summary>
        private bool dIsTokenExpire = true;
        public BoxServerSignalrClient(string signalRUrl, TokenManager tokenManager, string clientId)
        {
            dLogManager = new LogManager();
            dAutoResetEvent = new AutoResetEvent(false);
            dSignalrUrl = signalRUrl;
            dTokenManager = tokenManager;
            dClientId = clientId;
            dBearToken = tokenManager.AccessToken;
            // The loop blocks at once, so nothing connects until StartConnection is called.
            Task.Factory.StartNew(ConnectionLoop, TaskCreationOptions.LongRunning);
        }

        private void SetTransport()
        {
            // If the TransportType key is missing, ToString throws here, and ConnectionLoop treats
            // that as a failed start.
            var type = ConfigurationManager.AppSettings["TransportType"].ToString();
            if (type == "ServerSentEvents")
            {
                dTransport = new ServerSentEventsTransport();
            }
            else if (type == "LongPolling")
            {
                dTransport = new LongPollingTransport();
            }
            else
            {
                // With null, ConnectionLoop calls Start() without a transport, so the SignalR
                // client negotiates one itself.
                dTransport = null;
            }
        }
        private void ConnectionLoop()
        {
            while (true)
            {
                dAutoResetEvent.WaitOne();
                // A wake-up while already connected is skipped, so repeated StartConnection calls
                // do not tear down a live connection.
                if (dHubConnection != null && dHubConnection.State == ConnectionState.Connected)
                {
                    continue;
                }
                try
                {
                    // A fresh token is requested only on the first attempt or after a 401; other
                    // failures retry with the same token.
                    if (dBearToken == null || dIsTokenExpire)
                    {
                        dBearToken = dTokenManager.GetToken(dBearToken);
                    }
                    CreateConnection();
                    // This must follow CreateConnection, which replaces dHubConnection, and
                    // precede Start, which sends the header.
                    dHubConnection.Headers["Authorization"] = "Bearer " + dBearToken;
                    HandleConnection();
                    // DisposeConnection inside CreateConnection disposed the previous transport,
                    // so a new transport object is built for each attempt.
                    SetTransport();
                    if (dTransport != null)
                    {
                        dHubConnection.Start(dTransport).Wait();
                    }
                    else
                    {
                        dHubConnection.Start().Wait();
                    }
                    // Reached only after Start has completed without throwing.
                    dIsTokenExpire = false;
                }
                catch (Exception ex)
                {
                    dLogManager.WriteLog("启动服务失败==>" + ex.ToString());
                    // The flag is reset first, so only a base exception whose message contains
                    // "401" forces a new token next time.
                    dIsTokenExpire = false;
                    var innerException = ex.GetBaseException();
                    if (innerException != null && innerException.Message.Contains("401"))
                    {
                        dIsTokenExpire = true;
                    }
                    Thread.Sleep(20000);
                    // The loop returns to WaitOne and takes this signal at once, so it retries
                    // after the 20-second pause.
                    dAutoResetEvent.Set();
                }
            }
        }

        private void CreateConnection()
        {
            if (dHubConnection != null)
            {
                // Handlers are detached before disposal, so the old connection's Closed event
                // cannot reach DoCloseConnect and wake the loop again.
                DisposeConnection();
            }
            // The client id goes to the server as a query-string value on every connection.
            dHubConnection = new HubConnection(dSignalrUrl, "ClientId=" + dClientId);
            if (NewLife.Configuration.Config.GetConfig<bool>("UseWebProxy"))
            {
                dHubConnection.Proxy = new WebProxy(new Uri("http://127.0.0.1:8888"), false);

            }
        }
        private void DisposeConnection()
        {
            dHubConnection.StateChanged -= ServerConnectionStateChanged;
            dHubConnection.Error -= ServerConnectionError;
            dHubConnection.Closed -= DoCloseConnect;
            dHubConnection.Reconnecting -= DoReconnecting;
            dHubConnection.Reconnected -= DoOpenConnect;
            dHubProxyVar = null;
            dHubConnection.Dispose();
            if (dTransport != null)
            {
                dTransport.Dispose();
            }
        }

        private void HandleConnection()
        {
            // Handlers are bound to each new connection; the string names must match the hub and
            // method names the server uses.
            dHubProxyVar = dHubConnection.CreateHubProxy("BoxServerSignalrHub");
            dHubConnection.StateChanged += ServerConnectionStateChanged;
            dHubConnection.Error += ServerConnectionError;
            dHubProxyVar.On<IList<BoxConnectionStateItem>>("UpdateBoxConnectionState", OnBoxConnectionState);
            dHubProxyVar.On("ServerInitialize", OnServerInitialize);
            dHubProxyVar.On<int, IList<object>, long>("GetMonitorState", GetServerData);
            dHubConnection.Closed += DoCloseConnect;//连接关闭时调用
            dHubConnection.Reconnecting += DoReconnecting;
            dHubConnection.Reconnected += DoOpenConnect;
        }

        public void Initialize()
        {
        }
        private void DoReconnecting()
        {

        }

        public event Action<FBoxArgs.UpdateMonitorValueArgs> DMonUpdateValueEvent;
        public event Action<IList<BoxConnectionStateItem>> BoxConnectionStateChangeEvent;
        public event Action<string> ServerInitialzeEvent;
        public event Action<FBoxArgs.SignalRArgs> SignalRMessageEvent;
        public event Action<string> SignalRDisconnectEvent;
        public event Action<SignalRState> SignalRConnectedEvent;
        private void OnBoxConnectionState(IList<BoxConnectionStateItem> connectState)
        {
            if (BoxConnectionStateChangeEvent != null) BoxConnectionStateChangeEvent(connectState);
        }

        private void OnServerInitialize()
        {
            if (ServerInitialzeEvent != null) ServerInitialzeEvent(dSignalrUrl);
        }

        /// <summary>
        /// Each element is read through dynamic, so any element without the expected members
        /// throws. The catch logs it, the whole batch is dropped and DMonUpdateValueEvent is not
        /// raised.
        /// </summary>
        private void GetServerData(int o, IList<object> dList, long r)
        {
            if (this.DMonUpdateValueEvent != null)
            {
                try
                {
                    var monitorList = new List<BoxMonitorEntity>();
                    foreach (var item in dList)
                    {
                        dynamic itemEntity = item;
                        var monitor = new BoxMonitorEntity();
                        monitor.DMonUid = itemEntity.DMonUid;
                        monitor.Value = itemEntity.Value;
                        // A null Status becomes DMonStatus.Normal; a numeric Status such as 2 is
                        // cast straight to the enum.
                        monitor.Status = itemEntity.Status == null ? DMonStatus.Normal : (DMonStatus)itemEntity.Status;
                        monitorList.Add(monitor);
                    }
                    DMonUpdateValueEvent(new FBoxArgs.UpdateMonitorValueArgs(o, monitorList, r));
                }
                catch (Exception ex)
                {
                    this.dLogManager.WriteException(ex);
                }
            }

        }

        public void StartConnection()
        {
            // Only wakes the loop; the connection is made later on the background task.
            dAutoResetEvent.Set();
        }

        private void DoOpenConnect()
        {

        }

        /// <summary>
        /// 客户端 与 服务器 状态变更时候触发的事件
        /// </summary>
        private void ServerConnectionStateChanged(StateChange o)
        {
            dLogManager.WriteLog(string.Format("原状态{0}变为当前状态{1},服务器：{2}", o.OldState, o.NewState, dSignalrUrl));
            if (SignalRMessageEvent != null)
            {
                // Drops the last five characters of the URL for the message text, so a URL shorter
                // than five characters throws here.
                var serverIndex = dSignalrUrl.Substring(0, dSignalrUrl.Length - 5);
                SignalRMessageEvent(new SignalRArgs(string.Concat("服务", serverIndex, "==>状态从", SignalRStatueConvert.Convert(o.OldState), "变为", SignalRStatueConvert.Convert(o.NewState))));
            }
            // Only the change to Disconnected raises SignalRDisconnectEvent; Closed raises it too.
            if (o.NewState == ConnectionState.Disconnected)
            {
                if (SignalRDisconnectEvent != null)
                    SignalRDisconnectEvent(dSignalrUrl);
            }
            // ConnectionState.Connecting has no case, so that change raises no
            // SignalRConnectedEvent.
            switch (o.NewState)
            {
                case ConnectionState.Disconnected:
                    if (SignalRConnectedEvent != null)
                        SignalRConnectedEvent(SignalRState.Disconnected);
                    return;
                case ConnectionState.Connected:
                    if (SignalRConnectedEvent != null)
                        SignalRConnectedEvent(SignalRState.Connected);
                    return;
                case ConnectionState.Reconnecting:
                    if (SignalRConnectedEvent != null)
                        SignalRConnectedEvent(SignalRState.Reconnecting);
                    return;
            }
        }

        private void ServerConnectionError(Exception o)
        {
            // This handler only marks the token stale; the new token is fetched when a later close
            // wakes the loop.
            if (o.GetBaseException().Message.Contains("401"))
            {
                dIsTokenExpire = true;
            }
            dLogManager.WriteException(new Exception(string.Format("{0}{1}{2}", "启动服务失败==>", "连接状态发生错误,Heartbear被触发==>", o)));
        }

        private void DoCloseConnect()
        {
            dLogManager.WriteLog(string.Format("连接已经被关闭：{0}", dSignalrUrl));
            if (SignalRDisconnectEvent != null)
                SignalRDisconnectEvent(dSignalrUrl);
            // Wakes ConnectionLoop, which finds the state not Connected and rebuilds the
            // connection.
            dAutoResetEvent.Set();
        }
    }
}
