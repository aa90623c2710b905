using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace FBoxOpcServer.Helper
{
  /// <summary>
  /// 用户授权类
  /// </summary>
  [Serializable]
  public class UserInfo
  {
    /// <summary>
    /// 账号
    /// </summary>
    public string UserName { get; set; }
    /// <summary>
    /// 密码
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// A password as it is saved (user file, registry): encrypted for the current Windows user
    /// (DPAPI), base64; an empty one stays empty.
    /// </summary>
    public static string Protect(string password)
    {
      if (string.IsNullOrEmpty(password))
      {
        return string.Empty;
      }
      return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// The password that Protect saved; a value it did not write, such as a password saved in
    /// plain text by an older version, gives an empty password.
    /// </summary>
    public static string Unprotect(string saved)
    {
      try
      {
        return string.IsNullOrEmpty(saved) ? string.Empty : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
      }
      catch (FormatException)
      {
        return string.Empty;
      }
      catch (CryptographicException)
      {
        return string.Empty;
      }
    }
  }
}
