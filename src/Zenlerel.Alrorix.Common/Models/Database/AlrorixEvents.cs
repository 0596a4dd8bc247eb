/*
 * Row types for the queued access and hardware events, which are also serialized directly into
 * iPaaS request bodies. The hardware event keeps its free-form details in a dictionary for JSON
 * and in a string column for the database.
 */
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;

namespace Zenlerel.Alrorix.Common.Models.Database
{
    [Table("AccessEvent")]
    public class AlrorixAccessEvent
    {
        public int ID { get; set; }
        public string Type { get; set; }
        public DateTime ArrivalTime { get; set; }
        public string EventId { get; set; }
        public string BadgeId { get; set; }
        public string CardholderUid { get; set; }
        public string DeviceUid { get; set; }
        public string DeviceId { get; set; }
        public string PanelId { get; set; }
        public string Direction { get; set; }
        public DateTime ReceivedTime { get; set; }
        public DateTime? SentTime { get; set; }
        public int RetryCount { get; set; }
    }

    [Table("HardwareEvent")]
    public class AlrorixHardwareEvent
    {
        public int ID { get; set; }
        public string Type { get; set; }
        public DateTime ArrivalTime { get; set; }
        public string EventId { get; set; }
        public string DeviceUid { get; set; }
        public string SubdeviceId { get; set; }
        public string DeviceId { get; set; }
        public string PanelId { get; set; }
        public string EventText { get; set; }
        public DateTime ReceivedTime { get; set; }
        public DateTime? SentTime { get; set; }
        public int RetryCount { get; set; }

        /// <summary>
        /// Write(false) keeps the dictionary out of Dapper.Contrib inserts and updates; the Details
        /// property carries it to the database instead.
        /// </summary>
        [Write(false)]
        public Dictionary<string, object> AdditionalDetails { get; set; }

        /// <summary>Column details: AdditionalDetails as JSON.</summary>
        [JsonIgnore]
        public string Details
        {
            // Example: AdditionalDetails {"count": 3} becomes the column text {"count":3}. Reading
            // that text back gives a boxed long 3, because Newtonsoft reads whole numbers into
            // object as long.
            get => AdditionalDetails == null ? null : JsonConvert.SerializeObject(AdditionalDetails);
            set => AdditionalDetails = value == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(value);
        }
    }

    /// <summary>The newest event time already stored, the start of a historic fetch.</summary>
    public class AlrorixMaxEventTime
    {
        /// <summary>
        /// Dapper fills this by column name, so the query result needs a column with exactly this
        /// name, in any case.
        /// </summary>
        public DateTime maxEventTime { get; set; }
    }
}
