using log4net;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Common.Models.IPaas;
using static Zenlerel.Alrorix.Common.Configuration.Constants.ConfigurationConstants;

namespace Zenlerel.Alrorix.Common.Workers
{
    /// <summary>
    /// Moves what the local database holds to the iPaaS, and marks it sent once the iPaaS took it.
    /// </summary>
    public class SydetixClientWrapper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SydetixClientWrapper));

        private readonly SydetixDbClient _dbClient;
        private readonly IpaasRestApiClient _ipaasClient;
        private readonly IPacsCacher _pacsCacher;

        public SydetixClientWrapper(SydetixDbClient dbClient, IpaasRestApiClient ipaasClient, IPacsCacher pacsCacher)
        {
            _dbClient = dbClient;
            _ipaasClient = ipaasClient;
            _pacsCacher = pacsCacher;
        }

        public async Task ProcessAccessEvents()
        {
            var events = await _dbClient.GetCurrentAccessEvents(0, DateTime.MinValue);
            if (events.Count == 0)
            {
                return;
            }

            log.Info($"Sending [{events.Count}] access events");
            if (await _ipaasClient.SendAccessEvents(new SafetyMessage { events = events }))
            {
                await _dbClient.UpdateAccessLastSentTime(events);
            }
        }

        /// <summary>
        /// One message per event in ID order; the first one refused ends the pass, since marking an
        /// event sent marks every earlier one too.
        /// </summary>
        public async Task ProcessSecurityEvents()
        {
            var events = await _dbClient.GetCurrentHardwareEvents(0, DateTime.MinValue);
            foreach (var hardwareEvent in events.OrderBy(e => e.ID))
            {
                if (!await _ipaasClient.SendSecurityEvent(new ItsmMessage { securityEvent = hardwareEvent }))
                {
                    log.Warn($"Security event [{hardwareEvent.ID}] was refused");
                    return;
                }

                await _dbClient.UpdateSecurityLastSentTime(hardwareEvent);
            }
        }

        /// <summary>
        /// Refreshes the cache, then sends the unsent readers: deleted ones are deleted at the iPaaS,
        /// the others added; all are marked sent when both calls succeeded.
        /// </summary>
        public async Task ProcessReaders()
        {
            await _pacsCacher.ProcessCaching();

            var readers = await _dbClient.GetReaders();
            if (readers.Count == 0)
            {
                return;
            }

            var deleted = readers.Where(r => r.Status == ReaderStatus.Deleted.ToString()).ToList();
            var others = readers.Except(deleted).ToList();
            var sent = true;
            if (deleted.Count != 0)
            {
                sent &= await _ipaasClient.DeleteReaders(new ReaderMessage { readers = deleted });
            }

            if (others.Count != 0)
            {
                sent &= await _ipaasClient.SendReaders(new ReaderMessage { readers = others });
            }

            if (sent)
            {
                await _dbClient.UpdateReaderSentTimes(readers);
            }
        }
    }
}
