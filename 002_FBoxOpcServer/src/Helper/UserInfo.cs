using Newtonsoft.Json;
using System;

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
  }
}
