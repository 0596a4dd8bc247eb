/*
 * Holds the service's settings as plain properties: the PACS and iPaaS connection sections, the
 * event options and one WorkerConfig per worker. Each nested section starts as a new object, so a
 * section missing from configuration leaves its defaults instead of null.
 */
using ZenlerelLib.PacsCmn;

namespace Zenlerel.Alrorix.Common.Configuration
{
    /// <summary>
    /// The service's settings, bound from appsettings.json and the host's other configuration sources.
    /// </summary>
    public class RootConfig
    {
        /// <summary>When set, the SQL Server store is used instead of the local SQLite file.</summary>
        public string SqlServerConnectionString { get; set; }
        public SydetixConfiguration SydetixConfiguration { get; set; } = new();
        public PacsConfig pacsConfig { get; set; } = new();
        public string CardholderIdField { get; set; }
        public bool CacheCardholders { get; set; }
        public bool SendAllAccessEvents { get; set; }
        public int EventQueueDegreesOfParallelism { get; set; } = 1;
        public string HardwareEventSubscriptionId { get; set; }
        /// <summary>
        /// Workers.cs maps each of these four sections to its worker through GetFromConfig, for
        /// example HeartbeatWorker to HeartbeatIntervalWorker.
        /// </summary>
        public WorkerConfig HeartbeatWorker { get; set; } = new();
        public WorkerConfig QueueToSydetixWorker { get; set; } = new();
        public WorkerConfig ReaderWorker { get; set; } = new();
        public WorkerConfig AlrorixConfigWorker { get; set; } = new();
    }

    public class SydetixConfiguration
    {
        /// <summary>
        /// Sent unchanged as the Authentication header on every iPaaS request.
        /// </summary>
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
        /// <summary>
        /// When true, IpaasRestApiClient accepts any server certificate, both on its own handler
        /// and process-wide through ServicePointManager.
        /// </summary>
        public bool AllowNonSecureConnections { get; set; }
        public bool ForceValidation { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUsername { get; set; }
        /// <summary>
        /// Passed through StringCipher.TryToDecrypt before it becomes the proxy credential, and
        /// used only when ProxyUrl is not blank.
        /// </summary>
        public string ProxyPassword { get; set; }
        public string ProxyDomain { get; set; }
    }

    public class WorkerConfig
    {
        public bool WorkerOn { get; set; }
        public int? IntervalInSeconds { get; set; }
        public DateTime? RunTime { get; set; }
    }
}
