/*
 * Wraps a SignalR hub connection to an FBox data hub and republishes the hub's pushed messages as
 * .NET events. Callers construct it with a URL, a TokenManager and a client id, call Initialize to
 * build the connection and register hub handlers, then StartConnection to obtain a token if needed
 * and start connecting. Reconnect, the Closed handler and the Start continuation share the
 * isReconnecting and isStopped flags so that only one connect attempt chain runs at a time. Stop
 * marks the client stopped so closes no longer trigger a restart.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NewLife.Configuration;
using Microsoft.AspNet.SignalR.Client;
using FBoxDataServer.FBoxArgs;
using FBoxDataServer.Entity;

namespace FBoxDataServer
{
    public class BoxServerSignalrClient
    {
        string signalrUrl;
        TokenManager tokenManager;
        string clientid;

        HubConnection signalrConnection;
        LogManager logManager = new LogManager();
        bool isReconnecting = false;
        bool isStopped = false;
        IHubProxy hubproxy;

        /// <summary>
        /// 接收监测器实时数据事件
        /// </summary>
        public event Action<UpdateMonitorValueArgs> DMonUpdateValueEvent = null;
        /// <summary>
        /// 前置机状态改变触发
        /// </summary>
        public event Action<IList<BoxConnectionStateItem>> BoxConnectionStateChangeEvent = null;
        /// <summary>
        /// 前置机初始化事件，主要是集成初始化的可以开启websocket客户端
        /// </summary>
        public event Action<string> ServerInitialzeEvent = null;
        /// <summary>
        /// 添加监测器
        /// </summary>
        public event Action<DMonDefAddOrUpdateaArgs> DMonDefAddEvent = null;
        /// <summary>
        /// 监测器更新
        /// </summary>
        public event Action<DMonDefAddOrUpdateaArgs> DMonDefUpdateEvent = null;
        /// <summary>
        /// 监测器移除
        /// </summary>
        public event Action<DMonDefRemoveArgs> DMonDefRemoveEvent = null;
        /// <summary>
        /// 添加监测组
        /// </summary>
        public event Action<DMonGroupAddOrUpdateArgs> DMonGroupAddEvent = null;
        /// <summary>
        /// 移除监测组
        /// </summary>
        public event Action<DMonGroupRemoveArgs> DMonGroupRemoveEvent = null;
        /// <summary>
        /// 更新监测组
        /// </summary>
        public event Action<DMonGroupAddOrUpdateArgs> DMonGroupUpdateEvent = null;
        /// <summary>
        /// signalR传回的一些错误事件
        /// </summary>
        public event Action<SignalRArgs> SignalRMessageEvent = null;
        /// <summary>
        /// signalR掉线事件
        /// </summary>
        public event Action<string> SignalRDisconnectEvent = null;
        /// <summary>
        /// SignalR连接状态改变事件
        /// </summary>
        public event Action<SignalRState> SignalRConnectedEvent = null;

        /// <summary>
        /// Leaves the URL, token manager and client id null, so Initialize and StartConnection
        /// cannot work on an instance made this way.
        /// </summary>
        public BoxServerSignalrClient() { }

        /// <param name="signalRUrl">signalR链接地址</param>
        /// <param name="tokenManager">tokenManager</param>
        /// <param name="clientId">clientid</param>
        public BoxServerSignalrClient(string signalRUrl, TokenManager tokenManager, string clientId)
        {
            this.signalrUrl = signalRUrl;
            this.tokenManager = tokenManager;
            this.clientid = clientId;
        }

        /// <summary>
        /// 初始化事件
        /// </summary>
        public void Initialize()
        {
            // The second argument is the SignalR query string, so the client id reaches the server
            // as the __boxId query parameter on every request of this connection.
            signalrConnection = new HubConnection(signalrUrl, string.Format("__boxId={0}", this.clientid));
            isStopped = false;

            // When the IsDebug setting is true, all SignalR traffic goes through a local HTTP
            // proxy on port 8888; proxy bypass for local addresses is off.
            if (NewLife.Configuration.Config.GetConfig<bool>("IsDebug"))
            {
                signalrConnection.Proxy = new WebProxy(new Uri("http://localhost:8888"), false);
            }

            // Every On registration below is bound to this proxy, so they must run before Start
            // for their messages to be received.
            hubproxy = signalrConnection.CreateHubProxy("FBoxDataHub");

            // Removal carries a collection of monitor ids plus a string, unlike the single-id add
            // and update messages below.
            hubproxy.On<ICollection<long>, string>("OnDMonRemove", (o, r) =>
            {
                DMonDefRemoveEvent?.Invoke(new DMonDefRemoveArgs(o, r));
            });

            // Every close not caused by Stop restarts the connection through the token check and
            // the retry loop.
            signalrConnection.Closed += delegate
            {
                logManager.WriteLog(string.Format("signalr 连接已关闭：{0}", signalrUrl));
                SignalRDisconnectEvent?.Invoke(signalrUrl);
                if (!isStopped)
                    StartConnection();
            };

            hubproxy.On<long, string>("OnDMonAdd", delegate (long o, string r)
            {
                DMonDefAddEvent?.Invoke(new DMonDefAddOrUpdateaArgs(o, r));
            });

            hubproxy.On<long, string>("OnDMonUpdate", delegate (long o, string r)
            {
                DMonDefUpdateEvent?.Invoke(new DMonDefAddOrUpdateaArgs(o, r));
            });

            //初始化
            hubproxy.On("OnServerInitialze", delegate ()
            {
                ServerInitialzeEvent?.Invoke(signalrUrl);
            });

            // Items arrive as dynamic objects and are read through the members duid, value and
            // dmonstatus; a missing or null dmonstatus becomes DMonStatus.Normal.
            hubproxy.On<int, IList<dynamic>>("OnDMonValueUpdate", delegate (int o, IList<dynamic> dList)
            {
                // Conversion is skipped entirely when nobody subscribes, so unsubscribed updates
                // cost nothing beyond deserialization.
                if (DMonUpdateValueEvent != null)
                {
                    try
                    {
                        List<BoxMonitorEntity> bList = new List<BoxMonitorEntity>();
                        foreach (var d in dList)
                        {
                            var b = new BoxMonitorEntity()
                            {
                                DMonUid = d.duid,
                                Value = d.value,
                                Status = d.dmonstatus != null ? (DMonStatus)d.dmonstatus : DMonStatus.Normal
                            };

                            bList.Add(b);
                        }
                        DMonUpdateValueEvent(new UpdateMonitorValueArgs(o, bList));
                    }
                    catch (Exception ex)
                    {
                        // Any conversion failure, such as an item lacking duid, drops the whole
                        // batch and only logs it; subscribers receive nothing for that message.
                        logManager.WriteException(ex);
                    }
                }
            });

            //监控组添加
            hubproxy.On<long, string>("OnDMonGroupAdd", delegate (long o, string r)
            {
                DMonGroupAddEvent?.Invoke(new DMonGroupAddOrUpdateArgs(o, r));
            });

            //监控组移除
            hubproxy.On<long, string>("OnDMonGroupRemove", delegate (long o, string r)
            {
                // The single group id is wrapped in a one-element list and the string argument is
                // not passed on.
                DMonGroupRemoveEvent?.Invoke(new DMonGroupRemoveArgs(new List<long> { o }));
            });

            //监控组更新
            hubproxy.On<long, string>("OnDMonGroupUpdate", delegate (long o, string r)
            {
                DMonGroupUpdateEvent?.Invoke(new DMonGroupAddOrUpdateArgs(o, r));
            });

            hubproxy.On<IList<BoxConnectionStateItem>>("OnBoxConnectionStateChange", delegate (IList<BoxConnectionStateItem> o)
            {
                BoxConnectionStateChangeEvent?.Invoke(o);
            });
            signalrConnection.StateChanged += SignalrConnection_StateChanged;
            signalrConnection.Error += SignalrConnection_Error;
            // Nothing runs on a successful library reconnect; state reporting for it comes from
            // StateChanged.
            signalrConnection.Reconnected += delegate
            {
            };
        }

        /// <summary>
        /// 开启signalr链接
        /// </summary>
        public void StartConnection()
        {
            // A token is fetched only when none is held; an existing token is reused as is.
            if (string.IsNullOrEmpty(tokenManager.AccessToken))
            {
                tokenManager.GetToken();
            }
            // Reconnect reads tokenManager.AccessToken at the moment it sets the Authorization
            // header, so the token must be in place before this call.
            Reconnect();
        }

        /// <summary>
        /// 关闭链接
        /// </summary>
        public void Stop()
        {
            // Dispose needs Initialize to have run first, or signalrConnection is null. Initialize
            // makes a connection that can be started again.
            isStopped = true;
            signalrConnection.Dispose();
        }


        /// <summary>
        /// Reset to 4000 ms by every Reconnect call; the continuation sleeps this long before its
        /// next attempt.
        /// </summary>
        int nextReconnectInterval;
        /// <summary>
        /// Reset to -1 by every Reconnect call and incremented in the catch path.
        /// </summary>
        int timernum = -1;

        /// <summary>
        /// 使用signalr重连机制，重研发自动重连机制，会自动关闭signalr连接
        /// </summary>
        void Reconnect()
        {
            // A second caller while an attempt chain is active is only logged and returns, so
            // concurrent Closed events or StartConnection calls do not start parallel Start calls.
            if (isReconnecting)
            {
                logManager.WriteLog(String.Format("signalr 重新连接：{0}", signalrUrl));
                return;
            }
            logManager.WriteLog("signalr 开始连接");
            nextReconnectInterval = 4000;
            timernum = -1;
            try
            {
                logManager.WriteLog(string.Format("signalr 连接状态：{0}", "正在连接"));
                isReconnecting = true;
                // The header is rewritten on each attempt, so a token refreshed by GetToken is
                // used by the next Start.
                signalrConnection.Headers["Authorization"] = string.Format("Bearer {0}", tokenManager.AccessToken);
                signalrConnection.Start().ContinueWith(task =>
                {
                    // The flag is cleared only before this chain's own Reconnect, so the Closed
                    // handler that Stop raises below is rejected by the guard and one chain retries.
                    if (task.Exception != null)
                    {
                        var taskex = task.Exception;
                        logManager.WriteLog(string.Format("signalr服务访问错误:{0}", taskex.ToString()));

                        var message = taskex.GetBaseException().Message;
                        // For an "Already connected" failure the token is refreshed and a new
                        // attempt starts immediately, before this continuation sleeps 4000 ms and
                        // returns without the general retry below.
                        if (message != null && message.Contains("Already connected"))
                        {
                            tokenManager.GetToken();
                            isReconnecting = false;
                            Reconnect();
                            System.Threading.Thread.Sleep(4000);
                            return;
                        }
                        else
                        {
                            // Stopping resets the failed connection before the retry below; the
                            // Closed event this raises runs StartConnection, whose Reconnect is
                            // turned away because isReconnecting is still true.
                            signalrConnection.Stop();
                        }
                    }

                    // A successful start ends the chain; a faulted or canceled Start falls through
                    // to the delayed retry.
                    if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        isReconnecting = false;
                        return;
                    }

                    // The continuation thread blocks here, so with the reset interval a failing
                    // server is retried roughly every 4 seconds until Start succeeds or Stop is
                    // called.
                    System.Threading.Thread.Sleep(nextReconnectInterval);
                    nextReconnectInterval += timernum * 1000;
                    if (nextReconnectInterval > 180000)
                    {
                        nextReconnectInterval = 4000;
                    }
                    isReconnecting = false;
                    Reconnect();
                });
            }
            catch (Exception ex)
            {
                // Only a synchronous exception from Start lands here; it clears the flag but
                // schedules no retry, so the next attempt depends on a later Closed event or
                // StartConnection call.
                if (ex.GetBaseException().Message.Contains("Already connected"))
                {
                    tokenManager.GetToken();
                }
                else
                    logManager.WriteLog(string.Format("{0} 重新连接异常： {1}", "signalr", ex));

                timernum++;
                isReconnecting = false;
            }
        }

        private void SignalrConnection_StateChanged(StateChange o)
        {
            logManager.WriteLog(string.Format("signalr 链接已改变： 原状态：{0}----现状态：{1}，url：{2}", o.OldState, o.NewState, signalrUrl));

            if (this.SignalRMessageEvent != null)
            {
                string en = signalrUrl.Substring(0, signalrUrl.Length - 5);
                // The message has the form "en:<url prefix>;<old>-<new>", with both states mapped
                // through SignalRStatueConvert.
                SignalRMessageEvent(new SignalRArgs(string.Format("en:{0};{1}-{2}", en, SignalRStatueConvert.Convert(o.OldState), SignalRStatueConvert.Convert(o.NewState))));
            }

            //连接断开，触发掉线函数
            if (o.NewState == ConnectionState.Disconnected)
            {
                // The Closed handler raises this event as well, so subscribers can receive it more
                // than once for one drop.
                SignalRDisconnectEvent?.Invoke(signalrUrl);
            }

            //连接已被关闭
            if (o.NewState == ConnectionState.Disconnected)
            {
                SignalRConnectedEvent?.Invoke(SignalRState.Disconnected);
            }
            //signalr连接成功，触发函数
            else if (o.NewState == ConnectionState.Connected)
            {
                SignalRConnectedEvent?.Invoke(SignalRState.Connected);
            }
            //signalr正在重连
            else if (o.NewState == ConnectionState.Reconnecting)
            {
                SignalRConnectedEvent?.Invoke(SignalRState.Reconnecting);
            }
        }

        private void SignalrConnection_Error(Exception o)
        {
            // An "Already connected" error only refreshes the token here; no new connect attempt
            // is started from this handler.
            if (o.GetBaseException().Message.Contains("Already connected"))
            {
                tokenManager.GetToken();
            }
            logManager.WriteLog("signalr 客户端有错误");
            // The original exception is wrapped in a new Exception whose message embeds it, so the
            // logged stack trace is that of the wrapper.
            logManager.WriteException(new Exception(string.Format("触发{0}客户端远程服务错误：{1}-{2}", "signalr", "Error", o)));
        }
    }
}
