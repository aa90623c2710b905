/*
 * Plain data holder with three string fields: id, value and type.
 */
namespace FBoxDataServer
{
    public class WriteInput
    {
        public string id { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }
}
