/*
 * Request and response bodies exchanged with the iPaaS, serialized with Newtonsoft. Property names
 * are written as they stand, so the lower-case and snake_case names here are the JSON field names.
 */
using Zenlerel.Alrorix.Common.Models.Database;

namespace Zenlerel.Alrorix.Common.Models.IPaas
{
    /// <summary>The agent configuration the iPaaS hands out.</summary>
    public class AgentConfig
    {
        public string badge_id_field_name { get; set; }
        public int config_request_frequency { get; set; }
        public bool enabled { get; set; }
        /// <summary>
        /// The lists start empty. Newtonsoft adds to the existing list when the field is present
        /// and leaves it empty when the field is missing.
        /// </summary>
        public List<string> excludeEvents { get; set; } = new();
        /// <summary>
        /// AlrorixConfigProcessor hands this list to the PACS client as its hardware event filter.
        /// </summary>
        public List<string> filterEvents { get; set; } = new();
        public int heart_beat_frequency { get; set; }
        public int submit_frequency { get; set; }
    }

    /// <summary>The heartbeat body.</summary>
    public class AgentStatus
    {
        public AgentStatus(string status, bool targetConnectionIsHealthy)
        {
            this.status = status;
            this.targetConnectionIsHealthy = targetConnectionIsHealthy;
        }

        public string status { get; set; }
        public bool targetConnectionIsHealthy { get; set; }
        /// <summary>
        /// Starts empty, so AddError works on a new status and an empty list is sent as [].
        /// </summary>
        public List<AgentError> errors { get; set; } = new();

        public void AddError(AgentError error) => errors.Add(error);

        public void AddError(string type, string name, string message) => errors.Add(new AgentError(type, name, message));
    }

    public class AgentError
    {
        public AgentError(string type, string name, string message)
        {
            this.type = type;
            this.name = name;
            this.message = message;
        }

        public string type { get; set; }
        public string name { get; set; }
        public string message { get; set; }
    }

    public class ServerStatus
    {
        public string status { get; set; }
    }

    /// <summary>Body of a batch of access events.</summary>
    public class SafetyMessage
    {
        /// <summary>
        /// The whole list goes in one POST, carrying every public property of each event, ID and
        /// RetryCount included.
        /// </summary>
        public List<AlrorixAccessEvent> events { get; set; } = new();
    }

    /// <summary>Body of one security (hardware) event.</summary>
    public class ItsmMessage
    {
        public AlrorixHardwareEvent securityEvent { get; set; }
    }

    /// <summary>Body of a batch of readers, to add or to delete.</summary>
    public class ReaderMessage
    {
        /// <summary>
        /// The same shape serves SendReaders and DeleteReaders.
        /// </summary>
        public List<AlrorixReader> readers { get; set; } = new();
    }

    public class HardwareEvent
    {
        public Dictionary<string, string> details { get; set; } = new();
        public string eventText { get; set; }
        public string deviceUid { get; set; }
    }
}
