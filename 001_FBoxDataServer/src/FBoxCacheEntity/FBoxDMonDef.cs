/*
 * Plain data holder for a DMon definition: its group id, its own id and its name.
 */
using Newtonsoft.Json;

namespace FBoxDataServer.FBoxCacheEntity
{
    public class FBoxDMonDef
    {
        public long DMonGroupUid { get; set; }
        public long DMonDefUid { get; set; }
        public string DMonDefName { get; set; }
    }
}
