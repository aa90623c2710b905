/*
 * Keeps one SignalR hub connection open to a configured URL, sending a bearer token from
 * TokenManager and restarting after closes and failed starts. Initialize must run first to build
 * the connection and attach its handlers. StartConnection then fetches a token if none is held and
 * starts the connection. isStarted blocks overlapping starts, and isStopped, set by Stop, keeps
 * the Closed handler from restarting. State changes are logged and passed to SignalRMessageEvent
 * subscribers.
 */
using Thinktecture.IdentityModel.Client;
using System;
using Microsoft.AspNet.SignalR.Client;
using System.Net;
using FBoxDataServer.FBoxArgs;
using NewLife.Configuration;
namespace FBoxDataServer
{
   public class MainServiceSignalrClient
   {
      private readonly LogManager logger;
      private readonly TokenManager tokenManager;
      private readonly string mainSignalRUrl;
      /// <summary>
      /// Set just before Start is called and cleared when that start finishes or fails, so only one
      /// start attempt is in flight at a time.
      /// </summary>
      private bool isStarted;
      /// <summary>
      /// Set only by Stop and cleared by Initialize, so after Stop a new connection needs
      /// Initialize again.
      /// </summary>
      private bool isStopped;
      private HubConnection hubConnection;
      private int retryCount;
      private int reconnectDelay;
      /// <summary>
      /// Captured once at construction and passed to every GetToken call, even after the manager
      /// holds a newer token.
      /// </summary>
      private readonly string accessToken;
      private IHubProxy HubProxy
      {
         get;
         set;
      }
      public event Action<SignalRArgs> SignalRMessageEvent;
      /// <summary>
      /// Leaves the URL and token manager unset, so Initialize and StartConnection need the other
      /// constructor.
      /// </summary>
      public MainServiceSignalrClient()
      {
         this.logger = new LogManager();
      }
      public MainServiceSignalrClient(String mainSignalRUrl, TokenManager tokenManager)
      {
         this.logger = new LogManager();
         this.mainSignalRUrl = mainSignalRUrl;
         this.tokenManager = tokenManager;
         this.accessToken = tokenManager.AccessToken;
      }
      public void Initialize()
      {
         // A second call replaces the connection and its handlers. The old connection is not
         // disposed.
         this.hubConnection = new HubConnection(this.mainSignalRUrl);
         this.isStopped = false;
         if (Config.GetConfig<bool>("UseProxyHost"))
         {
            this.hubConnection.Proxy = new WebProxy(new Uri("http://192.168.5.167:9999"), false);
         }
         this.hubConnection.Closed += new Action(this.HubConnection_Closed);
         this.hubConnection.StateChanged += new Action<StateChange>(this.HubConnection_StateChanged);
         this.hubConnection.Error += new Action<Exception>(this.HubConnection_Error);
         this.HubProxy = this.hubConnection.CreateHubProxy("MainServerSignalrHub");
      }
      private void StartHubConnection()
      {
         if (this.isStarted)
         {
            this.logger.WriteLog("111" + this.mainSignalRUrl + "已经启动连接，请先stop");
            return;
         }
         this.logger.WriteLog("111启动signalR连接");
         this.retryCount = -1;
         this.reconnectDelay = 5000;
         try
         {
            this.isStarted = true;
            // Rewritten on every start so that a token refreshed since the last attempt is sent.
            this.hubConnection.Headers["Authorization"] = "Bearer " + this.tokenManager.AccessToken;
            this.hubConnection.Start().ContinueWith(new Action<System.Threading.Tasks.Task>(this.OnStartCompleted));
         }
         catch (Exception ex)
         {
            // A rejected token is recognised only by "401" appearing in the base exception's
            // message text.
            if (ex.GetBaseException().Message.Contains("401"))
            {
               this.tokenManager.GetToken(this.accessToken);
            }
            else
            {
               this.logger.WriteLog(string.Format("{0}StartHubConnection error,Exception{1}", "1111连接启动异常", ex));
            }
            // No continuation runs after a synchronous failure, so the flag is cleared here.
            this.isStarted = false;
            this.retryCount += 1;
         }
      }
      public void StartConnection()
      {
         if (String.IsNullOrEmpty(this.tokenManager.AccessToken))
         {
            this.tokenManager.GetToken(this.accessToken);
         }
         this.StartHubConnection();
      }
      public void Stop()
      {
         this.isStopped = true;
         this.hubConnection.Dispose();
      }
      private void HubConnection_Error(Exception exception)
      {
         if (exception.GetBaseException().Message.Contains("401"))
         {
            this.tokenManager.GetToken(this.accessToken);
            // The refreshed token is only stored in the header here, and the next start attempt
            // sends it.
            this.hubConnection.Headers["Authorization"] = "Bearer " + this.tokenManager.AccessToken;
         }
         this.logger.WriteLog("hubConnection.Error-error");
         this.logger.WriteException(new Exception(string.Format("{0},{1},Exception:{2}", "1111连接启动异常", "hubConnection_Error", exception)));
      }
      private void HubConnection_StateChanged(StateChange stateChange)
      {
         this.logger.WriteLog(string.Format("1111SignalrClient连接状态发生改变oldState:{0},newState:{1}", stateChange.OldState, stateChange.NewState));
         if (this.SignalRMessageEvent != null)
         {
            String urlPrefix = String.Empty;
            // The last 11 characters of the URL are dropped for display. For example, a
            // 30-character URL shows its first 19 characters, and a URL of 11 characters or fewer
            // shows an empty prefix.
            if (this.mainSignalRUrl.Length > 11)
            {
               urlPrefix = this.mainSignalRUrl.Substring(0, this.mainSignalRUrl.Length - 11);
            }
            this.SignalRMessageEvent(new SignalRArgs(String.Concat("SignalR状态：", urlPrefix, " old：", SignalRStatueConvert.Convert(stateChange.OldState), ",new：", SignalRStatueConvert.Convert(stateChange.NewState))));
         }
      }
      private void HubConnection_Closed()
      {
         this.logger.WriteLog("1111" + this.mainSignalRUrl + "连接已关闭，重启；");
         // Each close starts again without limit, except the one raised by Stop.
         if (!this.isStopped)
         {
            this.StartConnection();
         }
      }
      private void OnStartCompleted(System.Threading.Tasks.Task task)
      {
         // Cleared first so that the StartHubConnection calls below are not refused as an
         // overlapping start.
         this.isStarted = false;
         if (task.Exception != null)
         {
            this.logger.WriteLog("1111连接启动异常" + task.Exception.ToString());
            String message = task.Exception.GetBaseException().Message;
            if (message != null && message.Contains("401"))
            {
               this.tokenManager.GetToken(this.accessToken);
               // A 401 gets a fixed 5-second wait and a retry with the new token. The return skips
               // the delay logic below.
               System.Threading.Thread.Sleep(5000);
               this.StartHubConnection();
               return;
            }
            else
            {
               // Any other fault stops the connection, and the status check below then retries.
               this.hubConnection.Stop();
            }
         }
         // A failed start other than a 401 restarts here. The sleep blocks the continuation thread.
         if (task.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
         {
            // StartHubConnection sets this delay to 5000 ms, and it uses the current value on its
            // next call.
            System.Threading.Thread.Sleep(this.reconnectDelay);
            this.reconnectDelay += this.retryCount * 1000;
            if (this.reconnectDelay > 180000)
            {
               this.reconnectDelay = 5000;
            }
            this.StartHubConnection();
         }
         else
         {
            this.logger.WriteLog("hubConnection Reconnecting.., Complete()");
         }
      }
   }
}
