/*
 * Stores agent configuration as JSON in the single agentConfig row of AlrorixConfig, and a
 * cardholder recache flag in AlrorixKeys. Live access and hardware events arrive through the two
 * subscriber handlers, are stamped with the system name and inserted. Later they are read back as
 * unsent rows, with access events enriched from the Cardholder table. Once sent, rows are marked
 * by stamping sentTime on every unsent row up to the batch's highest ID, and readers follow the
 * same read-then-stamp cycle. SetSystemName should run before events arrive, and the cardholder id
 * field is shared state between the constructor and SetConfig.
 */
using Zenlerel.Alrorix.Common.Constants;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models.IPaas;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using ZenlerelLib.PublishSubscribe;

namespace Zenlerel.Alrorix.Common.Integrations
{
    /// <summary>
    /// Database access for iPaaS agent configuration, events and readers.
    /// </summary>
    public class SydetixDbClient : ISubscriber<AlrorixAccessEvent>, ISubscriber<AlrorixHardwareEvent>
    {
        private readonly IDataService dataService;
        private readonly RootConfig _config;
        /// <summary>
        /// Badge id field the Cardholder table is currently keyed by; it starts from the root
        /// config and is replaced only when SetConfig clears that table.
        /// </summary>
        private string _cardholderIdField;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Written into each incoming event's Type; it stays null until SetSystemName is called.
        /// </summary>
        private string _systemName;
        public SydetixDbClient(IDataService dataService, IConfigHandler<RootConfig> configHandler)
        {
            this.dataService = dataService;
            // The root config is read once here; later badge field changes reach this class only
            // through SetConfig.
            _config = configHandler.Get(false);
            _cardholderIdField = _config.CardholderIdField;
        }

        /// <summary>
        /// Static and independent of the database; it always reports status OK.
        /// </summary>
        public static ServerStatus GetServerStatus()
        {
            return new ServerStatus
            {
                status = "OK"
            };
        }
        /// <summary>
        /// Gets agent configuration.
        /// </summary>
        public async Task<AgentConfig> GetConfig()
        {
            try
            {
                // Only the first agentConfig row is used, and its config column holds the whole
                // AgentConfig as JSON.
                var dbConfig = (await dataService.GetAsync<AlrorixConfig>("Select * from AlrorixConfig where type = 'agentConfig'")).FirstOrDefault();
				if (dbConfig == null)
				{
					// With no stored row, an empty AgentConfig is returned instead of default.
					return new AgentConfig();
				}
				else
				{
					return JsonConvert.DeserializeObject<AgentConfig>(dbConfig.config);
				}                
            }
            catch (Exception ex)
            {
                log.Error("Exception caught getting PACS config information", ex);
                // Errors are logged and yield default, which callers must tell apart from the
                // empty config returned when no row exists.
                return default;
            }
        }

        /// <summary>
        /// Sets agent configuration.
        /// </summary>       
        public async Task SetConfig(AgentConfig config)
        {
            try
            {
                // The comparison starts from the configuration read in the constructor and then
                // follows the last badge id field that cleared the table.
                if (config.badge_id_field_name != _cardholderIdField)
                {
                    log.Debug("Cardholder ID field has changed. Delete cardholder records");
                    // Cardholder rows were built for the old badge field, so all of them are
                    // deleted. The field is updated only after the delete succeeds, so a failed
                    // delete is compared and retried on the next call.
                    await dataService.ExecuteAsync("Delete from Cardholder");
                    _cardholderIdField = config.badge_id_field_name;
                }

                // Insert-or-update on the agentConfig row: the whole config object is serialized
                // again, replacing any earlier value.
                var dbConfig = (await dataService.GetAsync<AlrorixConfig>("Select * from AlrorixConfig where type = 'agentConfig'")).FirstOrDefault();
                if (dbConfig == null) 
                {
					// filterEvents must be non-null, because string.Join throws on null and the
					// save then fails through the catch, after any cardholder delete has already
					// run.
					log.Debug($"Add configuration: Cardholder field [{config.badge_id_field_name}], " +
							  $"Event Filter [{string.Join(",", config.filterEvents)}]");
					var configEntity = new AlrorixConfig
					{
						type = "agentConfig",
						config = JsonConvert.SerializeObject(config),
						lastModifiedTime = DateTime.UtcNow
					};

                    await dataService.InsertAsync(configEntity);

					return;
				}

                log.Debug($"Update configuration: Cardholder field [{config.badge_id_field_name}], " +
							  $"Event Filter [{string.Join(",", config.filterEvents)}]");
				// The fetched entity is changed in place and written back, so its type and
				// identity are kept.
				dbConfig.config = JsonConvert.SerializeObject(config);
				dbConfig.lastModifiedTime = DateTime.UtcNow;

				await dataService.UpdateAsync(dbConfig);               
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so the caller knows the config was not saved.
                log.Error("Exception caught processing request", ex);
                throw;
            }

            return;
        }

		/// <summary>
		/// Sets value to trigger recache of cardholders on next sync.
		/// </summary>    
		public async Task SetRecacheCardholders(int value)
		{
			try
			{
                // Same insert-or-update pattern as SetConfig, applied to the recacheCardholders
                // key; the int is stored as text, so 1 becomes "1".
                var keys = (await dataService.GetAsync<AlrorixKeys>("Select * FROM AlrorixKeys WHERE [Key] = 'recacheCardholders'")).FirstOrDefault();
                if (keys == null) 
                {
                    var keyEntity = new AlrorixKeys
                    {
                        Key = "recacheCardholders",
                        Value = value.ToString(),
                        lastModifiedTime = DateTime.UtcNow
                    };

                    await dataService.InsertAsync(keyEntity);
                    
                    return;
                }

                keys.Value = value.ToString();
                keys.lastModifiedTime = DateTime.UtcNow;

				await dataService.UpdateAsync(keys);
			}
			catch (Exception ex)
			{
				log.Error("Exception caught processing request", ex);
				throw;
			}

			return;
		}

        /// <summary>
        /// Gets current access events.
        /// </summary>
        public async Task<List<AlrorixAccessEvent>> GetCurrentAccessEvents(int sinceId, DateTime sinceDate, int? startId = null, DateTime? startDate = null)
        {
            try
            {
                IEnumerable<AlrorixAccessEvent> accessEventsQuery;
                // startId takes precedence over startDate, and with neither only rows whose
                // sentTime is null are read. Both start filters are inclusive and ignore sentTime:
                // startId 10 returns event 10 and later ones, even if they were already sent.
                if (startId != null)
                {
                    log.Debug($"Get events after id [{startId}]");
					accessEventsQuery = await dataService.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent WHERE ID >= @ID", new
					{
						ID = startId.Value
					});
				}
                else if (startDate != null)
                {
                    log.Debug($"Get events after date [{startDate}]");
					accessEventsQuery = await dataService.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent WHERE arrivalTime >= @afterDate", new
					{						
						afterDate = startDate.Value
					});					
				}
                else
                {
                    log.Debug("Get events that haven't been sent");
                    accessEventsQuery = await dataService.GetAsync<AlrorixAccessEvent>("SELECT * FROM AccessEvent WHERE sentTime IS NULL ");
                }

                var accessEvents = accessEventsQuery.ToList();
                if (accessEvents.Count == 0)
                {
                    log.Debug("No events to send.");
                    return new List<AlrorixAccessEvent>();
                }

                log.Debug($"Returning [{accessEvents.Count}] events.");

				// Each event gets its own cardholder query. An event with no matching cardholder,
				// or whose lookup throws, is left out of the result but stays in the table.
				var removeList = new List<AlrorixAccessEvent>();
				foreach (var ev in accessEvents) 
                {
                    try
                    {
						// The event's CardholderUid is matched against InternalCardholderId, and
						// the stored AlrorixCardholderId becomes the event's BadgeId.
						var cardholder = (await dataService.GetAsync<AlrorixCardholder>("SELECT * FROM Cardholder WHERE InternalCardholderId = @ID", new 
                        {
							ID = ev.CardholderUid
						})).FirstOrDefault();
						
                        if (cardholder != null)
						{
							log.Debug($"Found cardholder info for event ID [{ev.ID}]");
							ev.BadgeId = cardholder.AlrorixCardholderId;							
						}
						else
						{
							log.Debug($"No cardholder found for event ID [{ev.ID}], will not send to alrorix");
							removeList.Add(ev);
						}
					}
					catch (Exception ex)
					{
						log.Error($"Exception caught getting cardholder info for event ID [{ev.ID}]", ex);
                        removeList.Add(ev);
					}
				}
		
				return accessEvents.Except(removeList).ToList();
			}
            catch (Exception ex)
            {
                log.Error("Exception caught while retrieving access events", ex);
                // A failed main query returns an empty list, so callers see the same result as
                // having nothing to send.
                return new List<AlrorixAccessEvent>();
            }
		}

        /// <summary>
        /// Gets current hardware events.
        /// </summary>
        public async Task<List<AlrorixHardwareEvent>> GetCurrentHardwareEvents(int sinceId, DateTime sinceDate, int? startId = null, DateTime? startDate = null)
        {
            try
            {
                // Uses the same selection rules as access events but has no cardholder lookup, so
                // every matching row is returned.
                IEnumerable<AlrorixHardwareEvent> hardwareEventQuery;

                if (startId != null)
                {
					log.Debug($"Get events after id [{startId}]");
					hardwareEventQuery = await dataService.GetAsync<AlrorixHardwareEvent>("Select * from HardwareEvent where ID >= @ID", new
                    {
                        ID = startId.Value
                    });
                }
                else if (startDate != null)
                {
					log.Debug($"Get events after [{startDate}]");
					hardwareEventQuery = await dataService.GetAsync<AlrorixHardwareEvent>("Select * from HardwareEvent where arrivalTime >= @afterDate", new
                    {
                        afterDate = startDate.Value
                    });
                }
                else
                {
					log.Debug("Get events that haven't been sent");
					hardwareEventQuery = await dataService.GetAsync<AlrorixHardwareEvent>("Select * from HardwareEvent where sentTime is null");
                }

                var hardwareEvents = hardwareEventQuery.ToList();
                if (hardwareEvents.Count == 0)
                {
                    log.Debug("No events to send.");
                    return new List<AlrorixHardwareEvent>();
                }

                log.Debug($"Returning [{hardwareEvents.Count}] events.");
                return hardwareEvents;
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while retrieving hardware events", ex);
                return new List<AlrorixHardwareEvent>();
            }
        }

        public async Task<List<AlrorixReader>> GetDeletedReaders()
        {
            // Returns the readers whose SentTime is null; no separate deletion flag is queried.
            return await GetAlrorixReaders(false);
        }

        public async Task UpdateReaderSentTimes(List<AlrorixReader> readers)
        {
            if (readers.Count != 0)
            {
                // Stamps every unsent reader whose ID is at or below the batch maximum, including
                // IDs not in the list: readers 3 and 7 stamp any unsent rows 1 through 7. An empty
                // list is a no-op.
                var lastId = readers.Max(r => r.ID);
                await dataService.ExecuteAsync("Update Reader set SentTime = @SentTime where SentTime is null and ID <= @MaxId", new
                {
                    SentTime = DateTime.UtcNow,
                    MaxId = lastId
                });
            }
        }

        public void SetSystemName(string systemName)
        {
            _systemName = systemName;
        }

        /// <summary>
        /// Queues a live access event from the PACS client, typed with the system name.
        /// </summary>
        public async Task OnMessageAsync(AlrorixAccessEvent message)
        {
            // The row is inserted as the message arrives and is later read by the unsent-row query
            // in GetCurrentAccessEvents.
            message.Type = _systemName;
            await dataService.InsertAsync(message);
        }

        /// <summary>
        /// Queues a live hardware event from the PACS client, typed with the system name.
        /// </summary>
        public async Task OnMessageAsync(AlrorixHardwareEvent message)
        {
            message.Type = _systemName;
            await dataService.InsertAsync(message);
        }

        /// <summary>
        /// Copies the event's details and then sets three keys, overwriting any keys of the same
        /// name. UniqueID is the serial number plus the device id (SN1 and D9 give SN1_D9) when
        /// SerialNumber exists. Otherwise it is a new GUID, which differs on each call.
        /// </summary>
        private Dictionary<string, string> ProcessEventDetails(HardwareEvent e)
        {
            return new Dictionary<string, string>(e.details)
            {
                ["Description"] = e.eventText,
                ["iPaaSReaderID"] = e.deviceUid,
                ["UniqueID"] = e.details.ContainsKey("SerialNumber") ? e.details["SerialNumber"] + "_" + e.deviceUid : Guid.NewGuid().ToString(),
            };
        }

        public async Task<List<AlrorixReader>> GetReaders(bool includeAll = false)
        {
            return await GetAlrorixReaders(includeAll);
        }

        private async Task<List<AlrorixReader>> GetAlrorixReaders(bool includeAll = false)
        {
            // includeAll true reads every reader, while false reads only rows whose SentTime is
            // null.
            var query = includeAll ? "Select * from Reader" : "Select * from Reader where SentTime is null";
            log.Debug(includeAll ? "Get all readers" : "Get readers that haven't been sent");
            var readerQuery = await dataService.GetAsync<AlrorixReader>(query);

            // A null result from the data service is treated as an empty list.
            var readers = readerQuery ?? new List<AlrorixReader>();
            if (readers.Count == 0)
            {
                log.Debug("No updated readers");
            }

            log.Debug($"Returning [{readers.Count}] readers");
            return readers;
        }

        public async Task UpdateAccessLastSentTime(List<AlrorixAccessEvent> events)
        {
            // Null or empty input is a no-op.
            if (events == null || events.Count == 0)
            {
                log.Debug("No events to update last sent time.");
                return;
            }

            var lastId = events.Max(e => e.ID);
            log.Debug($"Updating last sent time for events up to ID [{lastId}]");
            // Stamps all unsent access events up to the highest ID in the list. Events dropped by
            // GetCurrentAccessEvents for a missing cardholder are therefore marked as sent too
            // when a higher ID was sent: sent IDs 4 and 9 stamp unsent rows 1 through 9.
            await dataService.ExecuteAsync("UPDATE AccessEvent SET sentTime = @SentTime WHERE sentTime IS NULL AND ID <= @MaxId", new
            {
                SentTime = DateTime.UtcNow,
                MaxId = lastId
            });
        }

        public async Task UpdateSecurityLastSentTime(AlrorixHardwareEvent hardwareEvent)
        {
            if (hardwareEvent == null)
            {
                log.Debug("No hardware event to update last sent time.");
                return;
            }

            // Only a single event is passed in, but every unsent hardware row at or below its ID
            // is stamped, so passing the highest ID of a batch marks the whole batch.
            await dataService.ExecuteAsync("Update HardwareEvent set sentTime = @SentTime where sentTime is null and ID <= @Id", new
            {
                SentTime = DateTime.UtcNow,
                Id = hardwareEvent.ID
            });
        }
    }
}
