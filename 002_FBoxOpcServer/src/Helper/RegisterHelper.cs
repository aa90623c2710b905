/*
 * Works on keys and values under HKEY_LOCAL_MACHINE and keeps no state between calls, so the calls
 * need no set order. Each method catches exceptions itself and reports failure as false, or for
 * reads as OPCConst.RegistryErr.
 */
using FBoxOpcServer.Const;
using Microsoft.Win32;
using System;

namespace FBoxOpcServer.Helper
{
  public class RegisterHelper
  {
    /// <summary>
    /// 判断注册表项是否存在
    /// </summary>
    /// <param name="path">查询的路径,建议是全路径,如：SYSTEM\\CurrentControlSet\\Control\\Lsa</param>
    /// <returns></returns>
    public bool CheckRegistry(string path)
    {
      try
      {
        using (var regKey = Registry.LocalMachine.OpenSubKey(path))
        {
          // OpenSubKey returns null for a missing key rather than throwing; an open that is denied
          // throws and also ends in false.
          if (regKey == null)
          {
            return false;
          }
          return true;
        }
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// 查询注册表某一项的value值
    /// </summary>
    /// <param name="path">路径,建议是全路径,如：SYSTEM\\CurrentControlSet\\Control\\Lsa</param>
    /// <param name="key">要查询的值,如：LmCompatibilityLevel</param>
    /// <returns>value值</returns>
    public string ReadRegistry(string path, string key)
    {
      string result = null;
      try
      {
        using (var regKey = Registry.LocalMachine.OpenSubKey(path))
        {
          // A missing key or value leaves regKey or GetValue null, so this throws and the result
          // becomes RegistryErr; an empty value gives null, which lets callers tell empty from
          // missing.
          var value = regKey.GetValue(key).ToString();
          if (string.IsNullOrEmpty(value))
          {
            result = null;
          }
          else
          {
            result = value;
          }
        }
      }
      catch (Exception)
      {
        result = OPCConst.RegistryErr;
      }
      return result;
    }
    /// <summary>
    /// 修改注册表值
    /// </summary>
    /// <param name="path">路径,建议是全路径,如:SYSTEM\CurrentControlSet\Control\Lsa</param>
    /// <param name="key">键名,如:LmCompatibilityLevel</param>
    /// <param name="value">写入的值,如:修改"LmCompatibilityLevel"的value为0 那么value传0</param>
    /// <returns></returns>
    public bool EditRegistry(string path, string key, string value)
    {
      try
      {
        using (var regKey = Registry.LocalMachine.OpenSubKey(path, true))
        {
          // Makes Administrators the owner and group and lets the key inherit its parent's rules
          // before the value is written.
          System.Security.AccessControl.RegistrySecurity rs = regKey.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
          rs.SetGroup(new System.Security.Principal.NTAccount("Administrators"));
          rs.SetOwner(new System.Security.Principal.NTAccount("Administrators"));
          rs.SetAccessRuleProtection(false, false);
          regKey.SetAccessControl(rs);

          // Stored as a DWord, so value must parse as an integer; a non-numeric string, or a
          // missing key that leaves regKey null, throws and returns false.
          regKey.SetValue(key, value, RegistryValueKind.DWord);
          return true;
        }
      }
      catch (Exception)
      {
        return false;
      }
    }


    /// <summary>
    /// 写入注册表
    /// </summary>
    /// <param name="path">路径 建议使用全路径:如 DCOM\\SoftWare\\INTEL</param>
    /// <param name="key">键名:如 TestKey</param>
    /// <param name="value">键值:如 HelloWorld</param>
    /// <returns></returns>
    public bool WriteRegistry(string path, string key, string value)
    {
      try
      {
        // CreateSubKey opens the key or creates it along with any missing parents, and SetValue
        // with a string stores a string value.
        using (var registrykey = Registry.LocalMachine.CreateSubKey(path))
        {
          //key 为你要写入的key 第二个参数为你要写入的值 
          registrykey.SetValue(key, value);
        }
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// 删除注册表项
    /// </summary>
    /// <param name="path">路径 建议用全路径,如:SYSTEM\\CurrentControlSet\\Control\\Lsa</param>
    /// <returns></returns>
    public bool DeleteRegistry(string path)
    {
      try
      {
        // Throws, and so returns false, when the key is missing or still has subkeys.
        Registry.LocalMachine.DeleteSubKey(path);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

  }
}
