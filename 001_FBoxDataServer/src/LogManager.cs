/*
 * Writes messages, objects and exceptions to XTrace, pointing its log output at the directory
 * PathManager computes.
 */
using System;
using NewLife.Log;

namespace FBoxDataServer
{
    public class LogManager
    {
        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="message"></param>
        public void WriteLog(string message)
        {
            // The log path is set again before every write, so each entry goes under
            // PathManager.LogBaseDir.
            XTrace.LogPath = PathManager.LogBaseDir;
            XTrace.WriteLine(message);
        }

        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="obj"></param>
        public void WriteLog(object obj)
        {
            XTrace.LogPath = PathManager.LogBaseDir;
            XTrace.WriteLine(obj.ToString());
        }

        /// <summary>
        /// 写异常日志
        /// </summary>
        /// <param name="ex"></param>
        public void WriteException(Exception ex)
        {
            XTrace.LogPath = PathManager.LogBaseDir;
            XTrace.WriteException(ex);
        }
    }
}
