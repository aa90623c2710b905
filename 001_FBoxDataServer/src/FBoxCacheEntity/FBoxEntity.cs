/*
 * Mutable data holder for one box: three numeric ids, two URL strings, a box number, an alias and
 * a BoxConnectionState, with no logic.
 */
namespace FBoxDataServer.FBoxCacheEntity
{
    public class FBoxEntity
    {
        public long BoxGroupId { get; set; }
        
        public long BoxRegId { get; set; }
        
        public long BoxId { get; set; }
        
        public string ApiUrl { get; set; }
        
        public string BoxNo { get; set; }
        
        public string SignalRUrl { get; set; }
        
        public BoxConnectionState State { get; set; }
        
        public string Alias { get; set; }

    }
}
