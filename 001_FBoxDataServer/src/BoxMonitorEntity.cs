/*
 * Holds one record of a long id, a string value and a status, each read and set through a property
 * backed by a private field.
 */
namespace FBoxDataServer
{
    public class BoxMonitorEntity
    {
        private long _DMonUid;
        private string _Value;
        private DMonStatus _Status;
        public long DMonUid { get { return _DMonUid; } set { _DMonUid = value; } }
        public string Value { get { return _Value; } set { _Value = value; } }
        public DMonStatus Status { get { return _Status; } set { _Status = value; } }
        /// <summary>
        /// Sets nothing, so the id starts at zero, the value at null and the status at its type's
        /// default.
        /// </summary>
        public BoxMonitorEntity()
        {
        }
    }
}
