/*
 * Reads typed values from the application's appSettings section through ConfigurationManager. Each
 * reader turns a missing, blank or unparsable entry into null, so callers can test for absence
 * instead of catching exceptions. A separate check compares a setting against a given value
 * without regard to case.
 */
using System;
using System.Configuration;

namespace FBoxDataServer
{
    public class AppSettingsHelper
    {
        #region 方法一： app.config中设置布尔型、整数型、日期型的配置项
        #region 整数型(int)
        /// <summary>
        /// Missing or whitespace-only keys yield null before any parsing; "42" gives 42, while
        /// "4.2" or "abc" fail TryParse and also yield null.
        /// </summary>
        public static Int32? GetInteger(string key)
        {
            object o = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(o as string))
            {
                Int32 r;
                if (Int32.TryParse(o as string, out r))
                {
                    return r;
                }
            }
            return null;
        }
        #endregion
        // ps:(布尔类型、日期类型的读取以此类推)
        #region 布尔型(bool)
        public static Boolean? GetBoolean(string key)
        {
            object o = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(o as string))
            {
                Boolean r;
                // Boolean.TryParse accepts only words such as "true" or "False", so "1" returns
                // null.
                if (Boolean.TryParse(o as string, out r))
                {
                    return r;
                }
            }
            return null;
        }
        #endregion
        #region 日期型(DateTime)
        public static DateTime? GetDateTime(string key)
        {
            object o = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(o as string))
            {
                DateTime r;
                if (DateTime.TryParse(o as string, out r))
                {
                    return r;
                }
            }
            return null;
        }
        #endregion
        #endregion
        #region 方法二：Appsettings 字符串
        public static string GetString(string key)
        {
            string o = ConfigurationManager.AppSettings[key];
            // Whitespace-only values are reported as null, the same as a missing key.
            return !String.IsNullOrWhiteSpace(o) ? o : null;
        }
        #endregion

        /// <summary>
        /// 对任意key进行较验、传入忽略大小写的String
        /// </summary>
        /// <param name="key">appsetting任意节点</param>
        /// <param name="value">待较验值</param>
        /// <returns>true：存在（匹配），否则False</returns>
        public static bool OptionalSettingHasValue(string key, string value)
        {
            string secretKey = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                return false;
            }
            // Both sides are upper-cased, so "abc" matches "ABC"; a missing or blank setting
            // returns false before the comparison.
            return secretKey.ToUpper() == value.ToUpper();
        }
    }
}
