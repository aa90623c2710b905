using System.Runtime.CompilerServices;

namespace FBoxDataServer
{
    /// <summary>
    /// Holds the last value read for a point together with its quality and data type; Value is
    /// untyped and holds whatever the caller stores.
    /// </summary>
    public class TagEntityValueCache
    {
        private object _value;

        /// <summary>
        /// Quality is stored as received; this class applies no range or meaning to it.
        /// </summary>
        private ushort _quality;

        private DataType _datatype;

        public object Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _value = value;
            }
        }

        public ushort Quality
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _quality;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _quality = value;
            }
        }

        public DataType DataType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _datatype;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _datatype = value;
            }
        }
    }
}
