/*
 * Obtains and caches an OAuth2 access token from the token endpoint under the configured API
 * address. It first exchanges the refresh token held by the credential provider, and falls back to
 * a user name and password login when that exchange fails or no refresh token exists. GetToken is
 * the only public way to get a token. It returns the cached token without locking when the caller
 * passes no stale token, and otherwise runs requests under one lock object shared with the private
 * request methods and ClearSavedToken. Each successful request stores the new refresh token
 * through the provider and updates both cached properties, and any login failure reaches callers
 * as LoginFailedException.
 */
using System;
using Thinktecture.IdentityModel.Clients;
using NewLife.Log;
using FBoxDataServer.CustomerException;
using System.Net.Http;

namespace FBoxDataServer
{
    /// <summary>
    /// Token管理器，用来管理AccessToken和RefreshToken的生命周期。
    /// </summary>
    public class TokenManager
    {
        /// <summary>
        /// Supplies the stored refresh token and the user credentials, and persists each new
        /// refresh token; GetToken reads the refresh token from here, not from the RefreshToken
        /// property.
        /// </summary>
        private readonly ICredentialProvider _credentialProvider;
        /// <summary>
        /// One lock shared by GetToken, ClearSavedToken and both request methods, so only one token
        /// request runs at a time per instance.
        /// </summary>
        private readonly object _sync;
        private readonly string _tokenEndpoint;
        private readonly LogManager _logger;
        private string _accessToken;
        private string _refreshToken;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="credentialProvider">LoginType.RefreshLogin时的credentialProvider, credentialProvider.GetRefreshToken();
        /// LoginType.UserLogin时的credentialProvider, credentialProvider.GetUserCredential();</param>
        public TokenManager(ICredentialProvider credentialProvider)
        {
            _credentialProvider = credentialProvider;
            _sync = new object();
            // Built once per instance from the APIAddress setting, so the endpoint stays fixed for
            // the life of this manager.
            _tokenEndpoint = AppSettingsHelper.GetString("APIAddress") + "/v1/connect/token";
            _logger = new LogManager();
        }

        /// <summary>
        /// 如果返回为空，表示没有获取到AccessToken
        /// </summary>
        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        /// <summary>
        /// 如果返回为空，表示没有获取到RefreshToken
        /// </summary>
        public string RefreshToken
        {
            get { return _refreshToken; }
            set { _refreshToken = value; }
        }

        /// <summary>
        /// 如果有多线程获取AccessToken的情况，会同时向服务器发送请求，服务器都会返回AccessToken，此时保存到本地的是最后获取到的AccessToken。
        /// 使用顺序：RefreshToken->LoginPassword
        /// </summary>
        /// <returns>AccessToken, 如果刷新token和用户名密码登录都失败，会抛出LoginFailedException；
        /// 刷新得到的RefreshToken会通过credentialProvider保存到本地</returns>
        public string GetToken(string currentToken = null)
        {
            // Fast path outside the lock: with no currentToken, any cached token is returned as
            // is; a caller passes the token that just failed as currentToken to force a new one.
            if (currentToken == null)
            {
                String token = AccessToken;

                if (token != null)
                {
                    return token;
                }
            }
           
            // The lock on the same object is re-entrant, so the private token methods can
            // take this lock again while GetToken already holds it.
            object lockThis = this._sync;//在其他地方需要锁定的时候，就没有必要再用其他地方的变量了
            lock (lockThis)
            {
                /************
                    * 如果AccessToken不为空，并且currentToken为空，则返回。
                    * 如果AccessToken不为空，并且currentToken不为空，并且currentToken和AccessToken相等，则不返回。
                    * 如果AccessToken不为空，并且currentToken不为空，并且currentToken和AccessToken不相等，则返回。
                    * 如果AccessToken为空，不管currentToken是否为空，都不返回。
                   * 
                   * 不返回时，重新获取AccessToken，保存到本地，并返回。
                   * ******/

                String retToken;

                // Second check after taking the lock: if another thread replaced the token while
                // this one waited, the new one is returned without a request. Example: the caller
                // passes expired "A" and another thread has already cached "B", so "B" differs
                // from "A" and "B" is returned; if AccessToken is still "A", a new token is
                // fetched.
                if (AccessToken != null && AccessToken != currentToken)
                {
                   return AccessToken;
                }

                // Read from the provider rather than the RefreshToken property, so whatever the
                // provider has persisted is used even before this instance has fetched any token.
                String sRefreshToken = _credentialProvider.GetRefreshToken();

                //refreshtoken可能为空
                bool needLogin = string.IsNullOrEmpty(sRefreshToken);
                if (!needLogin)
                {
                    try
                    {
                        // Only RefreshGetTokenException leads to the password fallback below; a
                        // HttpRequestException for a refused connection goes to the general catch
                        // and becomes LoginFailedException with no password attempt.
                        retToken = RefreshAccessToken(sRefreshToken);
                        return retToken;
                    }
                    catch (RefreshGetTokenException)
                    {
                        // 如果刷新AccessToken出错可能由于refreshtoken过期或客户端密码被改变，此时使用用户名密码获取Token
                        _credentialProvider.SetLoginType(LoginType.UserLogin);
                        // The provider is switched to UserLogin before it is asked for
                        // credentials, and nothing in this class sets it back.
                        var userCredential = _credentialProvider.GetUserCredential();
                        try
                        {
                            retToken = GetUserAccessToken(userCredential.UserName, userCredential.Password);
                            return retToken;
                        }
                        catch (UserPasswordGetTokenException ei)
                        {
                            // A rejected password and any other error, including a refused
                            // connection, are each logged with their own tag and then surface as
                            // the same LoginFailedException.
                            _logger.WriteLog($"CXXX1.{ei}");
                            throw new LoginFailedException("用户名密码无效");
                        }
                        catch (Exception ee)
                        {
                            _logger.WriteLog($"CXXX2.{ee}");
                            throw new LoginFailedException("用户名密码无效");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLog($"CXXX3.{ex}");
                        throw new LoginFailedException("用户名密码无效");
                    }
                }

                // 当前没有RefreshToken的情况下，使用用户名密码获取Token
                try
                {
                    // Reached only when the provider returned a null or empty refresh token.
                    _credentialProvider.SetLoginType(LoginType.UserLogin);
                    var userCredential = _credentialProvider.GetUserCredential();
                    retToken = GetUserAccessToken(userCredential.UserName, userCredential.Password);
                    return retToken;
                }
                catch (UserPasswordGetTokenException eii)
                {
                    _logger.WriteLog($"CXXX4.{eii}");
                    throw new LoginFailedException("用户名密码无效");
                }
                catch (Exception ee)
                {
                    _logger.WriteLog($"CXXX5.{ee}");
                    throw new LoginFailedException("用户名密码无效");
                }
            }
        }


        /// <summary>
        /// 清除保存的token状态。
        /// </summary>
        public void ClearSavedToken()
        {

            object lockThis = this._sync;
            lock (lockThis)
            {
                try
                {
                    // Only the provider's stored refresh token is cleared; the cached AccessToken
                    // and RefreshToken properties keep their values, so GetToken without
                    // currentToken still returns the cached access token.
                    _credentialProvider.SetRefreshToken(null);
                    return;
                }
                catch (Exception e)
                {
                    _logger.WriteLog($"Error461.{e}");
                    // The original exception is only logged; callers get a plain Exception with a
                    // fixed message.
                    throw new Exception("清除Token出错");
                }
            }

        }


        /// <summary>
        /// 用户登录时使用
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="keyCode"></param>
        /// <returns></returns>
        private string GetUserAccessToken(string userName, string keyCode)
        {

            object lockThis = this._sync;
            lock (lockThis)
            {
                try
                {
                    // Password grant requesting the listed scopes; a new client is created for
                    // every request.
                    var response = new OAuth2ClientEx(new Uri(_tokenEndpoint), "your_client_id", "your_client_secret").RequestAccessTokenUserName(userName, keyCode, "openid profile email roles PIB.RPC PIB.Storage PIB.CacheEntity");

                    // Persisted through the provider so that a later GetToken needing a new token
                    // can use the refresh grant instead of the password.
                    _credentialProvider.SetRefreshToken(response.RefreshToken);

                    AccessToken = response.AccessToken;
                    RefreshToken = response.RefreshToken;
                    return AccessToken;
                }
                catch (Exception e)
                {
                    // The message text decides the exception type: a refused connection becomes
                    // HttpRequestException and anything else UserPasswordGetTokenException, which
                    // GetToken turns into LoginFailedException either way.
                    if (e.Message.Contains("Connection refused"))
                    {
                        throw new HttpRequestException("请求网络出错!");
                    }
                    else
                    {
                        throw new UserPasswordGetTokenException($"获取user AccessToken出错!{e},消息:{e.Message}");
                    }
                }
            }

        }

        /// <summary>
        /// 刷新AccessToken，新的RefreshToken会保存到本地，使用RefreshToken换AccessToken时使用
        /// </summary>
        /// <param name="sRefreshToken">刷新Token</param>
        /// <returns></returns>
        private string  RefreshAccessToken(string sRefreshToken)
        {

            object lockThis = this._sync;
            lock (lockThis)
            {
                try
                {
                    var response = new OAuth2ClientEx(new Uri(_tokenEndpoint), "your_client_id", "your_client_secret").RequestRefreshToken(sRefreshToken);
                    // Whatever refresh token the response carries replaces the stored one, even if
                    // it is null.
                    _credentialProvider.SetRefreshToken(response.RefreshToken);

                    AccessToken = response.AccessToken;
                    RefreshToken = response.RefreshToken;
                  
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("Connection refused"))
                    {
                        throw new HttpRequestException("请求网络出错!");
                    }
                    else
                    {
                        // This exception type is what lets GetToken fall back to the password
                        // login.
                        throw new RefreshGetTokenException($"刷新AccessToken出错.{e},消息:{e.Message}");
                    }
                    
                }

                // Reached only on success, returning the token just cached.
                return AccessToken;
            }


        }
    }
}
