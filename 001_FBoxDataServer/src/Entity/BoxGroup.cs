/*
 * Names a group of box registrations, and Json.NET fills the list from the JSON key "boxRegs".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FBoxDataServer.Entity
{
    public class BoxGroup
    {
        public BoxGroup()
        {
        }

        public long Id { get; set; }

        public string Name { get; set; }

        [JsonProperty("boxRegs")]
        public IList<BoxRegistration> BoxRegistrations { get; set; }
    }
}
