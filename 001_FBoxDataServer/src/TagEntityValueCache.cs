/*
 * Holds one cached value together with its quality code and data type, storing whatever callers
 * assign without conversion or checks.
 */
namespace FBoxDataServer
{
    public class TagEntityValueCache
    {
        /// <summary>
        /// Typed as object, so value types are boxed when assigned.
        /// </summary>
        private object _value;

        /// <summary>
        /// Unsigned 16-bit, so it holds 0 through 65535.
        /// </summary>
        private ushort _quality;

        private DataType _datatype;

        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        public ushort Quality
        {
            get
            {
                return _quality;
            }
            set
            {
                _quality = value;
            }
        }

        public DataType DataType
        {
            get
            {
                return _datatype;
            }
            set
            {
                _datatype = value;
            }
        }
    }
}
