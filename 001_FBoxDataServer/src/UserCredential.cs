/*
 * Holds a user name and a plain-text password, both null until set;
 * DefaultCredentialProvider.GetUserCredential fills one from its own stored values.
 */
namespace FBoxDataServer
{
    /// <summary>包含用户名与密码的凭据类</summary>
    public class UserCredential : FBoxDataServer.IUserCredential
    {
        public UserCredential()
        {

        }

        /// <summary>指示用户名。</summary>
        /// <returns>用户名。默认值是 null。</returns>
        public string UserName { get; set; }
        /// <summary>指示以纯文本表示的密码。</summary>
        /// <returns>以纯文本表示的密码。默认值是 null。</returns>
        public string Password {  get; set; }
    }
}
