/*
 * Sends requests to one box server over a single HttpClient and settles the caller's task from the
 * outcome. Each attempt sets the bearer header from the shared TokenManager, fetching a token when
 * it holds none; a continuation on the request task then settles a TaskCompletionSource, and a 401
 * clears the shared token and re-enters the method.
 */
using FBoxDataServer.CustomerException;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FBoxDataServer.Services
{
    public class BoxServerAccessor
    {
        private readonly string clientId;
        /// <summary>
        /// Reused for every attempt; its bearer header is overwritten before each one.
        /// </summary>
        HttpClient apiServerHttpClient = new HttpClient();
        private readonly LogManager logManager;

        private readonly string subBoxServerUrl;
        private readonly TokenManager tokenManager;
        private readonly string accessToken;

        public BoxServerAccessor(TokenManager tokenManager, string subBoxServerUrl, string clientId, LogManager logManager, string accessToken)
        {
            this.tokenManager = tokenManager;
            this.subBoxServerUrl = subBoxServerUrl;
            this.clientId = clientId;
            this.logManager = logManager;
            this.accessToken = accessToken;
            apiServerHttpClient.BaseAddress = new Uri(this.subBoxServerUrl);
            apiServerHttpClient.DefaultRequestHeaders.Add(LoginInfo.ClientHead, this.clientId);
        }

        /// <summary>
        /// The returned task fails only on a non-completed request or a thrown exception. Any
        /// other rejection ends as cancelled, an unauthorized one after one retry with a new token,
        /// or after maxRetryCount retries when that is more.
        /// </summary>
        public Task<HttpResponseMessage> CallServer<T>(Func<HttpClient, T, Task<HttpResponseMessage>> func, T t, int maxRetryCount = 0)
        {
            TaskCompletionSource<HttpResponseMessage> promise = new TaskCompletionSource<HttpResponseMessage>();
            CallServer<T>(promise, func, t, maxRetryCount);
            return promise.Task;
        }

        public void CallServer<T>(TaskCompletionSource<HttpResponseMessage> promise, 
            Func<HttpClient, T, Task<HttpResponseMessage>> func, T args, int maxRetryCount = 0, int retryCount = 0)
        {
            try
            {
                // Locking on the shared manager lets one attempt at a time check, fetch and read
                // the token, so concurrent callers do not each fetch one.
                lock (tokenManager)
                {
                    if (string.IsNullOrEmpty(tokenManager.AccessToken))
                    {
                        tokenManager.GetToken(accessToken);
                    }
                    apiServerHttpClient.SetBearerToken(tokenManager.AccessToken);
                }

                func(apiServerHttpClient, args).ContinueWith((r) =>
                {
                    HttpResponseMessage msg = null;

                    if (r.Status == TaskStatus.RanToCompletion)
                    {
                        msg = r.Result;
                        if (msg.IsSuccessStatusCode)
                        {
                            promise.TrySetResult(msg);
                        }
                        else if (msg.StatusCode == System.Net.HttpStatusCode.Unauthorized && (retryCount == 0 || retryCount < maxRetryCount))
                        {
                            // With maxRetryCount 0 the retryCount == 0 test still allows one
                            // retry; with maxRetryCount 3, retries run at counts 0, 1 and 2, and
                            // the fourth 401 cancels. Clearing the token makes the next attempt
                            // fetch a new one.
                            tokenManager.AccessToken = null;
                            msg.Dispose();
                            // Waits 2 s before the first retry, 4 s before the second and 6 s
                            // before the third; the sleep holds the continuation's thread.
                            Thread.Sleep((++retryCount) * 2000);
                            CallServer<T>(promise, func, args, maxRetryCount, retryCount);
                        }
                        else
                        {
                            msg.Dispose();
                            // The response is disposed first, so the caller gets no status or body
                            // for this rejection.
                            promise.TrySetCanceled();
                        }
                    }
                    else if (r.Status == TaskStatus.Canceled)
                    {
                        promise.TrySetCanceled();
                    }
                    else
                    {
                        // The request task's AggregateException becomes the inner exception of the
                        // wrapper.
                        promise.TrySetException(new Exception($"状态异常 => {r.Status}", r.Exception));
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches only what is thrown before the request task exists, such as a failing
                // token fetch or a delegate that throws synchronously.
                logManager.WriteLog("CallServer异常");
                logManager.WriteException(ex);
                promise.TrySetException(ex);
            }
        }

    }
}
