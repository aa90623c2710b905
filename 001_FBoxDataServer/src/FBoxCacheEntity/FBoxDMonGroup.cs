
/*
 * Plain property bag tying one group's id and name to two box identifiers.
 */
namespace FBoxDataServer.FBoxCacheEntity
{
    public class FBoxDMonGroup
    {
        public long BoxRegId { get; set; }
        public long BoxId { get; set; }
        public long DMonGroupUid { get; set; }
        public string DMonGroupName { get; set; }
    }
}
