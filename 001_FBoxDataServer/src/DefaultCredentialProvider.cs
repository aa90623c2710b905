/*
 * Keeps a client id, user name, password, login type and refresh token in settable properties and
 * hands them out on request. The constructor fills the first three; login type and refresh token
 * stay at their default values until SetLoginType and SetRefreshToken are called, and the matching
 * getters return whatever was last set, with no checks on null or repeated values.
 * GetUserCredential and GetClientCredential build a new credential object on every call from the
 * current property values, so later changes to the provider do not reach objects already returned.
 */
namespace FBoxDataServer
{
    /// <summary>
    /// 凭据提供者
    /// </summary>
    public class DefaultCredentialProvider : FBoxDataServer.ICredentialProvider
    {
        /// <summary>获取用户名</summary>
        public string UserName { get; set; }

        /// <summary>获取必须的密码</summary>
        public string Password { private get; set; }

        /// <summary>获取应用的唯一标识</summary>
        public string ClientId { get; set; }

        /// <summary>登录类型</summary>
        public LoginType LoginType { get; set; }

        /// <summary>刷新token</summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// 凭据提供者实例化方法
        /// </summary>
        /// <param name="clientId">appid</param>
        /// <param name="userName">登录名</param>
        /// <param name="password">登录密码</param>
        public DefaultCredentialProvider(string clientId, string userName, string password)
        {
            this.ClientId = clientId;
            this.UserName = userName;
            // Password can be set from outside but read only inside this class, so
            // GetUserCredential is the one way to get it back out.
            this.Password = password;
        }

        /// <summary>
        /// 设置refreshtoken
        /// </summary>
        public virtual void SetRefreshToken(string refreshtoken)
        {
            this.RefreshToken = refreshtoken;
        }

        /// <summary>
        /// 获取refreshtoken
        /// </summary>
        public virtual string GetRefreshToken()
        {
            return this.RefreshToken;
        }

        /// <summary>
        /// 获取user账户信息
        /// </summary>
        public IUserCredential GetUserCredential()
        {
            return new UserCredential()
            {
                UserName = this.UserName,
                Password = this.Password
            };
        }

        /// <summary>
        /// 设置登录账户类型
        /// </summary>
        public void SetLoginType(LoginType loginType)
        {
            this.LoginType = loginType;
        }

        /// <summary>
        /// 获取登录账户类型
        /// </summary>
        public LoginType GetLoginType()
        {
            return this.LoginType;
        }

        /// <summary>
        /// 获取app账户信息
        /// </summary>
        public IClientCredential GetClientCredential()
        {
            return new ClientCredential()
            {
                ClientId = this.ClientId
            };
        }
    }
}
