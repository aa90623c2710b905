using System;

namespace FBoxOpcServer
{
    /// <summary>
    /// 自定义传送的窗体信息
    /// </summary>
    public class CustomerMessage : EventArgs
    {
         /// <summary>
        /// 传送的消息
        /// </summary>
        public string Message { get; set; }
    }
}
