/*
 * Holds the relative request paths for the iPaaS endpoints (safety and ITSM event ingestion,
 * closing ITSM items, reader lists, reader-mapping deletion, agent heartbeat and agent
 * configuration), plus a set of private status and type labels.
 */
namespace Zenlerel.Alrorix.Common.Constants
{
    public static class SydetixConstants
    {
        public const string AccessEventsUri = "ipaas/v1/ingestion/safety";
        public const string ItsmEventsUri = "ipaas/v1/ingestion/itsm";
        public const string HeartbeatUri = "ipaas/v1/agent/heartbeat";
        /// <summary>
        /// Unlike the other paths, the configuration path carries no ipaas prefix.
        /// </summary>
        public const string ConfigUri = "v1/agent/configuration";
        public const string CloseItsmUri = "ipaas/v1/ingestion/itsm/close";
        public const string ReadersUri = "ipaas/v1/ingestion/safety/readers";
        public const string DeleteReadersUri = "ipaas/v1/ingestion/safety/readersmapping";
        private const string INITIALIZING = "INITIALIZING";
        private const string RUNNING = "RUNNING";
        private const string AGENT_TYPE = "AGENT";
        private const string TARGET_TYPE = "TARGET";
        private const string BROKER = "BROKER";
        private const string SAFETY = "SAFETY";
        private const string ITSM = "ITSM";
        private const string READERS = "READERS";
    }
}
