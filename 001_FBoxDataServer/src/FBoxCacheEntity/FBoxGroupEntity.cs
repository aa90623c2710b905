/*
 * Plain data holder for one group's numeric id and name.
 */
namespace FBoxDataServer.FBoxCacheEntity
{
    public class FBoxGroupEntity
    {
        public long GroupId { get; set; }
        public string GroupName { get; set; }
    }
}
