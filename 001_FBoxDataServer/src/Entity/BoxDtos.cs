/*
 * Plain data classes shaped for JSON exchange through Newtonsoft.Json, with no behavior of their
 * own. A BoxRegistration wraps an FBox, and the FBox in turn holds the CommServer that gives its
 * API and SignalR base URLs. A DMonGroupDto collects DMonDefDto entries under one box id.
 * BoxConnectionStateItem reports a box's state, alarm count, versions and network details.
 * Properties marked with [JsonProperty] use short wire names; the others keep their own names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FBoxDataServer.Entity
{
    public class BoxRegistration
    {
        public BoxRegistration()
        {
        }

        public long Id { get; set; }

        public string Alias { get; set; }

        public FBox Box { get; set; }
    }

    public class FBox
    {
        public FBox()
        {
        }

        /// <summary>
        /// The wire key "id" fills Uid, so JSON for a box must use "id" and not "uid".
        /// </summary>
        [JsonProperty("id")]
        public long Uid { get; set; }

        public string BoxNo { get; set; }

        /// <summary>
        /// Nested object under the short key "cs"; it stays null when the JSON omits it.
        /// </summary>
        [JsonProperty("cs")]
        public CommServer CommServer { get; set; }

        public BoxConnectionState ConnectionState { get; set; }
    }

    public class CommServer
    {
        public CommServer()
        {
        }

        [JsonProperty("apiBaseUrl")]
        public string ApiBaseUrl { get; set; }

        [JsonProperty("signalrUrl")]
        public string SignalrUrl { get; set; }
    }

    public class DMonGroupDto
    {
        public DMonGroupDto()
        {
        }

        public long BoxId { get; set; }

        public string Name { get; set; }

        public IList<DMonDefDto> DMonEntries { get; set; }

        public long Id { get; set; }
    }

    public class DMonDefDto
    {
        public DMonDefDto()
        {
        }

        public long Uid { get; set; }

        public string Name { get; set; }

        public DMonPermissionType Privilege { get; set; }

        public DataType DataType { get; set; }
    }

    public class BoxConnectionStateItem
    {
        public BoxConnectionStateItem()
        {
        }

        [JsonProperty("alarmCount")]
        public int AlarmCount { get; set; }

        [JsonProperty("id")]
        public long BoxUid { get; set; }

        [JsonProperty("state")]
        public BoxConnectionState NewState { get; set; }

        /// <summary>
        /// Each software type maps to one integer version, and a repeated key in the JSON cannot
        /// give two entries.
        /// </summary>
        [JsonProperty("vers")]
        public IDictionary<BoxSoftwareTypes, int> SoftwareVersions { get; set; }

        [JsonProperty("net")]
        public NetworkTypes NetworkType { get; set; }

        [JsonProperty("tz")]
        public string TimeZoneString { get; set; }

        /// <summary>
        /// The setter is private, but the [JsonProperty] attribute still lets Json.NET set it while
        /// deserializing; other code cannot change it.
        /// </summary>
        [JsonProperty("rssi")]
        public int Rssi { get; private set; }

        [JsonProperty("mode")]
        public BoxOperationMode OperationMode { get; set; }
    }
}
