/*
 * Sends HTTP requests on a caller's behalf to one main server and to any number of box servers,
 * attaching a bearer token and retrying after failures. Each public call creates a promise and
 * hands it to a recursive worker. The worker fetches a token when none is held, sets it on the
 * client and runs the caller's request function. A continuation then completes the promise, or
 * clears the token and calls the worker again after a delay, or faults the promise. Both paths
 * share the token manager's AccessToken, so a 401 on either one forces a fresh token for the next
 * request of both kinds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.IdentityModel.Client;
using NewLife.Log;
using System.Net;

namespace FBoxDataServer
{
    public class AppServerAccessor
    {
        /// <summary>
        /// Holds the shared access token; setting AccessToken to null is how both retry paths force
        /// GetToken on the next attempt.
        /// </summary>
        readonly TokenManager _tokenManager;
        readonly ICredentialProvider _credentialProvider;
        readonly string _BoxServerApiUrl;
        /// <summary>
        /// Box server clients cached by the address string taken from the first request parameter,
        /// so each distinct address gets one client whose base address and client header are set
        /// once.
        /// </summary>
        Dictionary<string, HttpClient> _boxServerClients;
        /// <summary>
        /// One client reused for every main server request; its bearer token is overwritten before
        /// each attempt.
        /// </summary>
        HttpClient _mainServerClient;
        readonly LogManager _logManager;

        public AppServerAccessor(TokenManager tokenManager, ICredentialProvider credentialProvider)
        {
                
            _tokenManager = tokenManager;
            _credentialProvider = credentialProvider;
            _BoxServerApiUrl = NewLife.Configuration.Config.GetConfig<string>("Local_BoxServerApiUrl");
            _boxServerClients = new Dictionary<string, HttpClient>();
            _mainServerClient = new HttpClient();

            // An empty or malformed setting makes the Uri constructor throw, so the accessor fails
            // at construction rather than on a later request.
            string mainServerApi = AppSettingsHelper.GetString("Local_WebProject_MainServerApiUrl");
            _mainServerClient.BaseAddress = new Uri(mainServerApi);

            _logManager = new LogManager();
        }

        /// <summary>
        /// 统一通过此接口请求主站服务器
        /// 如果没有保存token则自动重新获取
        /// 收到401错误代码后会自动获取一次token并重新调用接口
        /// </summary>
        /// <param name="func">传入请求函数（传入HttpClient， 传入参数JSON[], 返回异步任务方法HttpResponseMessage）</param>
        /// <param name="objs">传入JSON数组参数</param>
        /// <param name="maxRetryCount">最大失败重试次数</param>
        public Task<HttpResponseMessage> CallMainServer(Func<HttpClient,object[],Task<HttpResponseMessage>> func, object[] objs,int maxRetryCount = 0)
        {
            // The promise outlives the single attempts: each retry runs in a new recursive call,
            // and only the final success or failure completes it through TrySetResult or
            // TrySetException.
            var promise = new TaskCompletionSource<HttpResponseMessage>();

            CallMainServerDoNext(promise, func, objs, maxRetryCount, 0);

            return promise.Task;
        }

        void CallMainServerDoNext(TaskCompletionSource<HttpResponseMessage> promise, Func<HttpClient, object[], Task<HttpResponseMessage>> func, object[] objs, int maxRetryCount = 0, int retryCount = 0)
        {
            try
            {
                // A token is fetched only when none is held, which is the case before the first
                // request and after a 401 cleared it.
                if (string.IsNullOrEmpty(_tokenManager.AccessToken))
                {
                    _tokenManager.GetToken();
                }
                // Set on every attempt because the shared token may have changed since the
                // previous request.
                _mainServerClient.SetBearerToken(_tokenManager.AccessToken);


                // The continuation runs whether the request succeeded, faulted or was cancelled,
                // so the status is checked before Result is read, since reading Result of a
                // faulted task would throw.
                func(_mainServerClient, objs).ContinueWith((r) =>
                {
                    HttpResponseMessage res = null;
                    if (r.Status == TaskStatus.RanToCompletion)
                    {
                        res = r.Result;

                        if (res.IsSuccessStatusCode)
                        {
                            promise.TrySetResult(res);
                            return;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized && retryCount < maxRetryCount)
                        {
                            // A 401 reply clears the token and retries while maxRetryCount allows;
                            // past it, the check further down allows the one token refresh.
                            this._tokenManager.AccessToken = null;
                            retryCount++;
                            // The wait grows with the attempt number: 2 s before the first retry,
                            // 4 s before the second. It blocks the thread running the
                            // continuation.
                            Thread.Sleep(retryCount * 2000);
                            CallMainServerDoNext(promise, func, objs, maxRetryCount, retryCount);
                            return;
                        }
                    }

                    // This point is reached when the request faulted or was cancelled, or when it
                    // returned another non-success code or a 401 past maxRetryCount. With
                    // maxRetryCount = 0 there is a single attempt, and after a 401 one retry with a
                    // new token.
                    if (retryCount < maxRetryCount || (res?.StatusCode == HttpStatusCode.Unauthorized && retryCount == 0))
                    {
                        if(res?.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this._tokenManager.AccessToken = null;
                        }
                        // For failures other than 401, maxRetryCount = 2 gives retries after 2 s
                        // and 4 s, and the third failure faults the promise, so there are at most
                        // maxRetryCount + 1 requests.
                        retryCount++;
                        Thread.Sleep(retryCount * 2000);
                        CallMainServerDoNext(promise, func, objs, maxRetryCount, retryCount);
                    }
                    else
                    {
                        // For a non-success reply the task itself did not fault, so r.Exception is
                        // null and the message holds only the prefix text.
                        promise.TrySetException(new Exception(string.Format("API请求失败！{0}",r.Exception)));
                    }
                });
            
            }
            catch (Exception ex)
            {
                // Reached when something throws before the request task exists, such as GetToken
                // or the request function throwing synchronously. The error is logged and faults
                // the same promise, also when this happens on a retry.
                _logManager.WriteLog("通过已建立的HttpClient请求BoxServer Api请求出错:");
                _logManager.WriteException(ex);
                _logManager.WriteLog("通过已建立的HttpClient请求BoxServer Api请求出错 完毕");
                promise.TrySetException(ex);
            }
        }

        /// <summary>
        /// 统一通过此接口请求接口
        /// 如果没有保存token则自动重新获取
        /// 收到401错误代码后会自动获取一次token并重新调用接口
        /// </summary>
        /// <param name="func">传入请求函数（传入HttpClient， 传入参数JSON[]， 返回异步任务方法HttpResponseMessage）</param>
        /// <param name="params">传入JSON数组参数</param>
        /// <param name="sessionId">传入SessionId，用于一机一码鉴定请求是否同一机器身份</param>
        /// <param name="maxRetryCount">最大失败重试次数</param>
        public Task<HttpResponseMessage> CallBoxServer(Func<HttpClient, object[], Task<HttpResponseMessage>> func, object[] @params, int ? sessionId = null, int maxRetryCount = 0)
        {
            var promise = new TaskCompletionSource<HttpResponseMessage>();

            CallBoxServerDoNext(promise, func, @params, sessionId,maxRetryCount);

            return promise.Task;
        }

        /// <summary>
        /// Same token and retry logic as the main server path, but the client is picked per call
        /// from the first parameter and may carry a session header.
        /// </summary>
        void CallBoxServerDoNext(TaskCompletionSource<HttpResponseMessage> promise, Func<HttpClient, object[], Task<HttpResponseMessage>> func, object[] @params, int? sessionId,int maxRetryCount = 0,int retryCount = 0)
        {
            try
            {
                // The first parameter must be the box server address; the whole array, address
                // included, is still passed on to the request function.
                if (@params == null || @params.Length == 0)
                {
                    throw new Exception("无效参数，当前方法至少需要1个包含HttpClient地址的参数");
                }

                if (string.IsNullOrEmpty(_tokenManager.AccessToken))
                {
                    _tokenManager.GetToken();
                }


                HttpClient httpClient;
                string httpClientAddr = @params[0].ToString();
                if (!_boxServerClients.TryGetValue(httpClientAddr,out httpClient))
                {
                    httpClient = new HttpClient();
                    httpClient.BaseAddress = new Uri(httpClientAddr);
                    httpClient.SetBearerToken(_tokenManager.AccessToken);
                    // DefaultRequestHeaders.Add appends values, so this header is added only when
                    // the client is created, with the credential provider's ClientId.
                    httpClient.DefaultRequestHeaders.Add(LoginInfo.ClientHead, _credentialProvider.GetClientCredential().ClientId);

                    _boxServerClients.Add(httpClientAddr, httpClient);
                }

                if(sessionId!=null)
                {
                    // Removing first keeps a single session value on the shared client. With a
                    // null sessionId, whatever value an earlier call set stays in place.
                    httpClient.DefaultRequestHeaders.Remove("X-OneBox-SessionId");
                    httpClient.DefaultRequestHeaders.Add("X-OneBox-SessionId", sessionId.ToString());
                }

                // Reapplied on every attempt because the cached client may still hold a token that
                // a 401 cleared or that another call replaced.
                httpClient.SetBearerToken(_tokenManager.AccessToken);


                func(httpClient, @params).ContinueWith((r) =>
                {
                    HttpResponseMessage res = null;
                    if(r.Status == TaskStatus.RanToCompletion)
                    {
                        res = r.Result;

                        if (res.IsSuccessStatusCode)
                        {
                            promise.TrySetResult(res);
                            return;
                        }
                        else if (res.StatusCode == HttpStatusCode.Unauthorized && retryCount < maxRetryCount)
                        {
                            // Same rule as the main server: a 401 clears the token and retries
                            // while maxRetryCount allows, with a delay that grows 2 s per attempt.
                            this._tokenManager.AccessToken = null;
                            retryCount++;
                            Thread.Sleep(retryCount * 2000);
                            CallBoxServerDoNext(promise, func, @params, sessionId, maxRetryCount, retryCount);
                            return;
                        }
                    }

                    // As in the main server path, with maxRetryCount = 0 a 401 gets one retry with
                    // a new token, and other failures get none.
                    if (retryCount < maxRetryCount || (res?.StatusCode == HttpStatusCode.Unauthorized && retryCount == 0))
                    {
                        if (res?.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this._tokenManager.AccessToken = null;
                        }
                        retryCount++;
                        Thread.Sleep(retryCount * 2000);
                        CallBoxServerDoNext(promise, func, @params, sessionId, maxRetryCount, retryCount);
                    }
                    else
                    {
                        promise.TrySetException(new Exception(string.Format("API请求失败！{0}",r.Exception)));
                    }
                });
            
            }
            catch (Exception ex)
            {
                // A null or empty parameter array also ends here, so the caller gets a faulted
                // task instead of a thrown exception.
                _logManager.WriteLog("通过已建立的HttpClient请求BoxServer Api请求出错:");
                _logManager.WriteException(ex);
                _logManager.WriteLog("通过已建立的HttpClient请求BoxServer Api请求出错 完毕");
                promise.TrySetException(ex);
            }
        }

    }
}
