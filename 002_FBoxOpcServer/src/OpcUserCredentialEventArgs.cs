using System;

namespace FBoxOpcServer
{
    /// <summary>
    /// OPC User Credential args
    /// </summary>
    public class OpcUserCredentialEventArgs : EventArgs
    {
        /// <summary>
        /// user name
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// password
        /// </summary>
        public string Password { get; set; }
    }
}
