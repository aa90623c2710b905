using System;

namespace FBoxDataServer
{
    /// <summary>
    /// One monitored point of a gateway box. MonitorUid is the identity that TagEntityHelper
    /// matches old and new lists on, so two points must never share it.
    /// </summary>
    public class TagEntity
    {
        /// <summary>
        /// 信号ID索引
        /// </summary>
        private UInt32 _handlerid;

        /// <summary>
        /// 用于OPC数据库索引的盒子创建时分配的Uuid
        /// </summary>
        private long _boxgroupid;

        /// <summary>
        /// 盒子站点名称
        /// </summary>
        private string _boxgroupname;

        /// <summary>
        /// 用于BoxServer Opc插件数据库索引的盒子创建时分配的Uuid
        /// </summary>
        private long _boxreggid;

        /// <summary>
        /// 盒子创建时分配的Uuid
        /// </summary>
        private long _boxuid;

        /// <summary>
        /// 盒子名称
        /// </summary>
        private string _boxname;

        /// <summary>
        /// 用于OPC数据库索引的监视对象创建时分配的Uuid
        /// </summary>
        private long _monitorgroupuid;

        /// <summary>
        /// 监视对象名称
        /// </summary>
        private string _monitorgroupname;

        /// <summary>
        /// 监视对象创建时分配的Uuid
        /// </summary>
        private long _monitoruid;

        /// <summary>
        /// 监视对象名称
        /// </summary>
        private string _monitorname;

        /// <summary>
        /// 监视对象值
        /// </summary>
        private string _monitorvalue;

        /// <summary>
        /// 盒子数据库会话ID
        /// </summary>
        private int _boxsessionid;

        /// <summary>
        /// 监视对象状态
        /// </summary>
        private string _statue;

        /// <summary>
        /// 监视对象类型
        /// </summary>
        private DataType _datatype;

        /// <summary>
        /// 监视权限
        /// </summary>
        private FBoxDataServer.Entity.DMonPermissionType _monitorprivilege;

        /// <summary>
        /// WinCC标签名
        /// </summary>
        private string _tagname;

        /// <summary>
        /// 信号ID索引
        /// </summary>
        public uint HandlerId
        {
            // Getters and setters here only read or write the backing field; no validation or
            // change notification happens.
            get { return _handlerid; }
            set { _handlerid = value; }
        }

        /// <summary>
        /// 用于OPC数据库索引的盒子创建时分配的Uuid
        /// </summary>
        public long BoxGroupId
        {
            get { return _boxgroupid; }
            set { _boxgroupid = value; }
        }

        /// <summary>
        /// 盒子站点名称
        /// </summary>
        public string BoxGroupName
        {
            get { return _boxgroupname; }
            set { _boxgroupname = value; }
        }

        /// <summary>
        /// 用于BoxServer Opc插件数据库索引的盒子创建时分配的Uuid
        /// </summary>
        public long BoxRegId
        {
            // The backing field is spelled _boxreggid; BoxRegId is still one of the fields whose
            // change makes GetUpdateList report the tag.
            get { return _boxreggid; }
            set { _boxreggid = value; }
        }

        /// <summary>
        /// 盒子创建时分配的Uuid
        /// </summary>
        public long BoxUid
        {
            get { return _boxuid; }
            set { _boxuid = value; }
        }

        /// <summary>
        /// 盒子名称
        /// </summary>
        public string BoxName
        {
            get { return _boxname; }
            set { _boxname = value; }
        }

        /// <summary>
        /// 用于OPC数据库索引的监视对象创建时分配的Uuid
        /// </summary>
        public long MonitorGroupUid
        {
            get { return _monitorgroupuid; }
            set { _monitorgroupuid = value; }
        }

        /// <summary>
        /// 监视对象名称
        /// </summary>
        public string MonitorGroupName
        {
            get { return _monitorgroupname; }
            set { _monitorgroupname = value; }
        }

        /// <summary>
        /// 监视对象创建时分配的Uuid
        /// </summary>
        public long MonitorUid
        {
            // Changing MonitorUid makes a tag look like a removal plus an addition to
            // TagEntityHelper rather than an update.
            get { return _monitoruid; }
            set { _monitoruid = value; }
        }

        /// <summary>
        /// 监视对象名称
        /// </summary>
        public string MonitorName
        {
            // MonitorName feeds TagName but is not compared in GetUpdateList, so renaming a point
            // is only seen through a changed TagName.
            get { return _monitorname; }
            set { _monitorname = value; }
        }

        /// <summary>
        /// 监视对象值
        /// </summary>
        public string MonitorValue
        {
            get { return _monitorvalue; }
            set { _monitorvalue = value; }
        }

        /// <summary>
        /// 盒子数据库会话ID
        /// </summary>
        public int BoxCurrentSessionId
        {
            // The session id is excluded from change detection; the tags GetUpdateList returns are
            // the new ones, which carry it.
            get { return _boxsessionid; }
            set { _boxsessionid = value; }
        }

        /// <summary>
        /// 监视对象状态
        /// </summary>
        public string Statue
        {
            get { return _statue; }
            set { _statue = value; }
        }

        /// <summary>
        /// 监视对象类型
        /// </summary>
        public DataType DataType
        {
            // DataType is not part of change detection, so a type change alone leaves the tag out
            // of the update list.
            get { return _datatype; }
            set { _datatype = value; }
        }

        /// <summary>
        /// 监视权限
        /// </summary>
        public FBoxDataServer.Entity.DMonPermissionType Privilege
        {
            get { return _monitorprivilege; }
            set { _monitorprivilege = value; }
        }

        /// <summary>
        /// WinCC标签名
        /// </summary>
        public string TagName
        {
            get { return _tagname; }
            set { _tagname = value; }
        }

        /// <summary>
        /// Output is for logging; HandlerId, value, data type, privilege and TagName are left out.
        /// </summary>
        public override string ToString()
        {
            return
                String.Format("TG:\n\tBoxGroupId: {0}\n\tBoxGroupName: {1}\n\tBoxUid: {2}\n\tBoxName: {3}\n\tMonitorGroupUid: {4}\n\tMonitorGroupName: {5}\n\tMonitorUid: {6}\n\tMonitorName: {7}\n\tStatue: {8}\n",
                                BoxGroupId, BoxGroupName, BoxUid, BoxName, MonitorGroupUid, MonitorGroupName, MonitorUid, MonitorName, Statue);
        }

        /// <summary>
        /// 生成WinCC标签命名
        /// </summary>
        public void NofityTagName()
        {
            // Joins four names with '@', for example site "S1", box "B2", group "G3", point "P4"
            // gives "S1@B2@G3@P4". A null part becomes an empty string, and a name containing '@'
            // makes the parts ambiguous to split. Call again after any of the four names changes,
            // since TagName is not recomputed on its own.
            TagName = BoxGroupName + "@" + BoxName + "@" + MonitorGroupName + "@" + MonitorName;
        }
        
    }
}
