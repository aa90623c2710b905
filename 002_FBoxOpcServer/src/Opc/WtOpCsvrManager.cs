using System.Runtime.InteropServices;

namespace FBoxOpcServer.Opc
{
    /// <summary>
    /// Calls into the native OPC DA server runtime WtOpcSvr.dll, which hosts the program's tags
    /// for OPC clients. Strings go as ANSI text and values as VARIANTs.
    /// </summary>
    public static class WtOpCsvrManager
    {
        private const string Dll = "WtOpcSvr.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WriteNotificationDelegate(uint hItem, [MarshalAs(UnmanagedType.Struct)] ref object value, ref uint resultCode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ItemRemovedDelegate(uint hItem, [MarshalAs(UnmanagedType.LPStr)] string tagName, [MarshalAs(UnmanagedType.LPStr)] string description);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DisconnectDelegate(uint numbrConnections);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorCallbackDelegate(uint hResult, uint errorCode, [MarshalAs(UnmanagedType.LPStr)] string description);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeviceReadDelegate(uint hItem, [MarshalAs(UnmanagedType.Struct)] ref object value, ref ushort quality, ref FILETIME timestamp);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EventMsgDelegate([MarshalAs(UnmanagedType.LPStr)] string message);

        [DllImport(Dll)]
        public static extern bool Deactivate30MinTimer([MarshalAs(UnmanagedType.LPStr)] string authorization);

        [DllImport(Dll)]
        public static extern bool SetVendorInfo([MarshalAs(UnmanagedType.LPStr)] string vendorInfo);

        [DllImport(Dll)]
        public static extern bool InitWTOPCsvr([MarshalAs(UnmanagedType.LPStr)] string clsid, uint serverRate);

        [DllImport(Dll)]
        public static extern bool UninitWTOPCsvr();

        [DllImport(Dll)]
        public static extern bool UpdateRegistry([MarshalAs(UnmanagedType.LPStr)] string clsid, [MarshalAs(UnmanagedType.LPStr)] string name,
            [MarshalAs(UnmanagedType.LPStr)] string description, [MarshalAs(UnmanagedType.LPStr)] string exePath);

        [DllImport(Dll)]
        public static extern bool UnregisterServer([MarshalAs(UnmanagedType.LPStr)] string clsid, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(Dll)]
        public static extern int NumbrClientConnections();

        [DllImport(Dll)]
        public static extern void RequestDisconnect();

        [DllImport(Dll)]
        public static extern uint CreateTag([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] object value, ushort quality, bool isWritable);

        [DllImport(Dll)]
        public static extern bool UpdateTag(uint hTag, [MarshalAs(UnmanagedType.Struct)] object value, ushort quality);

        [DllImport(Dll)]
        public static extern bool RemoveTag(uint hTag);

        [DllImport(Dll)]
        public static extern bool StartUpdateTags();

        [DllImport(Dll)]
        public static extern bool UpdateTagToList(uint hTag, [MarshalAs(UnmanagedType.Struct)] object value, ushort quality);

        [DllImport(Dll)]
        public static extern bool EndUpdateTags();

        [DllImport(Dll)]
        public static extern bool EnableWriteNotification(WriteNotificationDelegate callback, bool convertToNativeType);

        [DllImport(Dll)]
        public static extern bool EnableItemRemovalNotification(ItemRemovedDelegate callback);

        [DllImport(Dll)]
        public static extern bool EnableDisconnectNotification(DisconnectDelegate callback);

        [DllImport(Dll)]
        public static extern bool EnableErrorCallback(ErrorCallbackDelegate callback);

        [DllImport(Dll)]
        public static extern bool EnableDeviceRead(DeviceReadDelegate callback);

        [DllImport(Dll)]
        public static extern bool EnableEventMsgs(EventMsgDelegate callback);
    }
}
