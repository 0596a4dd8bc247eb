/*
 * Connects to a CCURE access-control system through one CCureContext: it pulls historic access and
 * hardware events, door readers and cardholders on request, and streams live events through two
 * listeners that pass them on to registered subscribers. Live access events are filtered in the
 * listener callback, held in a concurrent queue and drained by one background loop that converts
 * and publishes them in parallel batches. Hardware events are matched against text patterns and
 * published straight from their callback. A listener's connection-lost or error callback starts a
 * backoff reconnection loop, guarded by a per-listener lock and flag, and its
 * connection-established callback cancels that loop. The constructor builds the context that every
 * other member uses, and Dispose cancels reconnection, stops both listeners and then disposes that
 * context.
 */
using ZenlerelLib.CCure;
using ZenlerelLib.PublishSubscribe;
using Microsoft.Extensions.Logging;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Common.Models;
using Zenlerel.Alrorix.Export.Pacs.EventListeners;
using ZenlerelLib.PacsCmn;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Zenlerel.Alrorix.Export.Pacs.Ccure9000
{
    /// <summary>
    /// Acts as the PACS client and as the publisher for both event types. The subscriber lists are
    /// plain lists: Subscribe and Unsubscribe change them, and PublishAsync enumerates them. The
    /// two online flags are written by listener callbacks, by the stop methods and by the
    /// reconnection loops, and the loops poll them to decide when to stop retrying.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
    public class CCureClient : IPacsClient, IPublisher<AlrorixHardwareEvent>, IPublisher<AlrorixAccessEvent>
    {
        /// <summary>
        /// Static, so it is shared by every instance. GetReaders replaces the whole list on each
        /// successful door query and leaves it as it was when the query throws.
        /// </summary>
        public static List<Door> Doors = new List<Door>();
        public static List<Controller> Controllers = new List<Controller>();

        // Event listeners
        private CCureApiMonitor _apiMonitor;
        /// <summary>
        /// Starts false. ValidateConnection sets it after a successful connect, and GetReaders sets
        /// it before querying doors. GetReaders' catch block is the only place that sets it back to
        /// false.
        /// </summary>
        public bool IsApiOnline { get; set; }

        /// <summary>
        /// Null until StartAccessEventListener creates it. StopAccessEventListener resets it to
        /// null, and that is what makes the next start build a fresh listener.
        /// </summary>
        private CCureHardwareEventQuery<AccessEvent> _accessEventListener;
        /// <summary>
        /// Set true by the connection-established callback and by every received access event. Set
        /// false by the error and connection-lost callbacks and by StopAccessEventListener. The
        /// reconnection loop keeps retrying while it is false.
        /// </summary>
        public bool IsAccessEventListenerOnline { get; set; }

        // LastAccessEventTime cannot be null
        public DateTime LastAccessEventTime { get; set; }

        private const string ACCESS_EVENT_FILTER = "";

        /// <summary>
        /// Unlike the access listener, this one is rebuilt on every call to
        /// StartHardwareEventListener, even when it already exists.
        /// </summary>
        private CCureHardwareEventQuery<StatusChangeEvent> _hardwareEventListener;
        public bool IsHardwareEventListenerOnline { get; set; }
        private const string HARDWARE_EVENT_FILTER = "";

        // Reconnection management with proper thread safety
        private readonly object _accessReconnectionLock = new object();
        private readonly object _hardwareReconnectionLock = new object();
        /// <summary>
        /// True while an AttemptAccessEventReconnection loop is running. It is read and written
        /// only under _accessReconnectionLock, so a second failure callback arriving during a
        /// running loop returns at once instead of starting another loop.
        /// </summary>
        private bool _isAccessReconnecting = false;
        private bool _isHardwareReconnecting = false;
        /// <summary>
        /// Replaced at the start of each access reconnection loop. It is cancelled by the
        /// connection-established callback, by Dispose and by the start of the next loop, and
        /// cancelling it wakes a loop that is waiting in its backoff delay.
        /// </summary>
        private CancellationTokenSource _accessReconnectionCancellationTokenSource;
        private CancellationTokenSource _hardwareReconnectionCancellationTokenSource;

        private ILogger<CCureClient> _log;
        private IConfigHandler<RootConfig> _configHandler;
        /// <summary>
        /// Read once from the handler in the constructor. Later code reads flags from this same
        /// object and writes into it too: the client id here and the hardware subscription id on
        /// each hardware start.
        /// </summary>
        private RootConfig _config;

        public string Name => "Ccure9000";
        /// <summary>
        /// Patterns matched against a hardware event's EventText. When this is null or empty, every
        /// hardware event is forwarded.
        /// </summary>
        public List<string> HardwareEventFilter { get; set; }

        // Access event queue and processing
        private SemaphoreSlim _processingLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Filled by the access listener callback and emptied by ProcessAccessEventQueue.
        /// ConcurrentQueue lets those two threads use it without a lock.
        /// </summary>
        private ConcurrentQueue<AccessEvent> _accessEventQueue = new ConcurrentQueue<AccessEvent>();
        /// <summary>
        /// Holds the queue-draining loop. The ??= assignment in StartAccessEventListener sets it
        /// once, and that loop never completes.
        /// </summary>
        private Task _accessEventQueueTask;

        // Subscribers
        private List<ISubscriber<AlrorixHardwareEvent>> _hardwareEventSubscribers = new List<ISubscriber<AlrorixHardwareEvent>>();
        private List<ISubscriber<AlrorixAccessEvent>> _accessEventSubscribers = new List<ISubscriber<AlrorixAccessEvent>>();

        public event AccessEventHandler AccessEventReceived;
        public event HardwareEventHandler HardwareEventReceived;

        private bool _initialized = false;
        /// <summary>
        /// The single connection context shared by the queries, the listeners and the reconnection
        /// code. It is created in the constructor and disposed in Dispose.
        /// </summary>
        private CCureContext _ccure;

        /// <summary>
        /// Takes the configuration snapshot and builds the CCURE context from its PACS section. The
        /// constructor does not connect; the first ValidateConnection or GetReaders call does.
        /// </summary>
        public CCureClient(ILogger<CCureClient> log, IConfigHandler<RootConfig> configHandler)
        {
            _log = log;
            _configHandler = configHandler;
            _config = _configHandler.Get();

            if (!_initialized)
            {

            // When no client id is configured, a fixed default is written into the shared config
            // object before the context is built from it, so the context receives that default.
            if (string.IsNullOrEmpty(_config.pacsConfig.ClientId))
            {
                _config.pacsConfig.ClientId = "<ccure-client-id>";
            }

            // Create the CCURE context
            _ccure = new CCureContext(_config.pacsConfig);
            }
        }

        /// <summary>
        /// Returns converted historic access events. The start time is the latest maxEventTime in
        /// the supplied list when one is given (overriding startDate), otherwise startDate. The
        /// start is then clamped to at most three hours back, and the end is one day past now. A
        /// failed query is logged and gives an empty list, just as an empty result does.
        /// </summary>
        public List<AlrorixAccessEvent> GetHistoricAccessEvents(List<AlrorixMaxEventTime> accessEvents = null, DateTime? startDate = null)
        {
            if (accessEvents is not null && accessEvents.Any())
            {
                // Any startDate the caller passed is ignored when the list has entries, so the
                // query resumes from the newest event time already recorded.
                startDate = accessEvents.Max(d => d.maxEventTime);
            }

            // Checking that start date isn't further back beyond a limit. Previous 3 hours as the default
            if (startDate == null || startDate < DateTime.UtcNow.AddHours(-3))
            {
                _log.LogDebug("Limit historic events to the previous 3 hours.");
                // Example: at 12:00 UTC a start of 08:30 or null becomes 09:00, while a start of
                // 10:00 is kept.
                startDate = DateTime.UtcNow.AddHours(-3);
            }

            _log.LogDebug($"Getting historic access events since {startDate}");

            List<HistoricAccessEvent> events = null;

            try
            {
                // ToList materialises the result inside the try, so a failure while enumerating is
                // caught here as well. The end of the window, a day ahead of now, covers
                // everything from the start up to the moment of the query.
                events = _ccure.GetHistoricAccessEvents(startDate.Value, DateTime.UtcNow.AddDays(1)).ToList();
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught getting the historic access events", ex);
            }

            // The list is null when the query threw and empty when nothing came back; both cases
            // return an empty list, so the caller sees the same result either way.
            if (events == null || !events.Any())
            {
                _log.LogDebug("No historic access events found");
                return new List<AlrorixAccessEvent>();
            }

            _log.LogDebug($"CCURE returned {events.Count} events.");

            List<AlrorixAccessEvent> saveEvents = new List<AlrorixAccessEvent>();

            // Only granted access events are returned unless SendAllAccessEvents is set, as on the
            // live path.
            foreach (var e in events.Where(e => e.AccessGranted == true || _config.SendAllAccessEvents))
            {
                // A denied event is kept here only when SendAllAccessEvents is set. For example,
                // with the flag off, three granted and two denied events give a list of three.
                saveEvents.Add(e.GetAlrorixAccessEvent());
            }

            _log.LogDebug($"Returning {saveEvents.Count} AlrorixAccessEvents since {startDate}");
            return saveEvents;
        }

        /// <summary>
        /// Works like GetHistoricAccessEvents but for journal (hardware) events. With neither a
        /// list nor a startDate the start first becomes one day back, and the three-hour clamp
        /// below then raises it to now minus three hours. Query failures are logged and give an
        /// empty list.
        /// </summary>
        public List<AlrorixHardwareEvent> GetHistoricHardwareEvents(List<AlrorixMaxEventTime> hardwareEvents = null, DateTime? startDate = null)
        {
            if (hardwareEvents is not null && hardwareEvents.Any())
            {
                // When the list has entries, the newest recorded event time wins over any
                // startDate the caller passed.
                startDate = hardwareEvents.Max(d => d.maxEventTime);
            }
            else if (startDate == null)
            {
                startDate = DateTime.UtcNow.AddDays(-1);
            }

            // Checking that start date isn't further back beyond a limit. Previous 3 hours as the default
            if (startDate == null || startDate < DateTime.UtcNow.AddHours(-3))
            {
                startDate = DateTime.UtcNow.AddHours(-3);
            }

            _log.LogDebug($"Getting historic hardware events since {startDate}");

            List<JournalEvent> events = null;

            try
            {
                // ToList runs inside the try, so a failure during enumeration is also logged and
                // turned into an empty result.
                events = _ccure.GetHistoricEvents(startDate.Value, DateTime.UtcNow.AddDays(1)).ToList();
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught getting historic hardware events", ex);
            }

            if (events is null || !events.Any())
            {
                _log.LogDebug("No historic hardware events found");
                return new List<AlrorixHardwareEvent>();
            }

            // Converts the whole journal list in one call, so every returned event has gone
            // through the same mapping.
            var saveEvents = events.GetAlrorixHardwareEventList();
            _log.LogDebug($"Returning {saveEvents.Count} AlrorixHardwareEvents since {startDate}");

            return saveEvents;
        }

        /// <summary>
        /// Connects first when the API is not marked online, then loads every Door, stores the
        /// doors in the static Doors list and converts them to readers. The Connect call sits
        /// outside the try, so a connection failure reaches the caller. A failed door query or
        /// conversion is logged, marks the API offline and returns an empty list.
        /// </summary>
        public List<AlrorixReader> GetReaders()
        {
            if (!IsApiOnline)
            {
                _ccure.Connect();
            }
    
            var alrorixReaders = new List<AlrorixReader>();

            _log.LogDebug("Get CCure Doors");

            try
            {
                // The flag is raised before the query; the catch below lowers it again if the
                // query or the conversion throws.
                IsApiOnline = true;

                    Doors = _ccure.GetInstances<Door>().ToList();

                alrorixReaders = Doors.GetAlrorixReaderList();
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught getting doors from CCure.", ex);
                IsApiOnline = false;
                return alrorixReaders;
            }

            return alrorixReaders;
        }

        /// <summary>
        /// Returns cardholder id mappings for personnel modified after lastChanged. The connection
        /// is checked before the CacheCardholders setting, so a connection attempt happens even
        /// when caching is disabled. A failure on one record skips just that record. A failure in
        /// the connection check or the query stream returns whatever had been collected up to that
        /// point.
        /// </summary>
        public async Task<List<AlrorixCardholder>> CacheCardholders(DateTime lastChanged)
        {
            List<AlrorixCardholder> alrorixCardholders = new();

            try
            {
                // Bring back any people not already in the cache

                ValidateConnection();

                if (!_config.CacheCardholders)
                {
                    _log.LogInformation("Caching cardholders is disabled in the configuration.  Skipping cache.");

                    return new List<AlrorixCardholder>();
                }

                _log.LogInformation("Caching cardholders for CCure client");

                // Only GUID, plus the configured id field below, is requested, because nothing
                // else is read from each Personnel record.
                CCureQueryOptions queryOptions = new CCureQueryOptions() { FieldsToLoad = new List<string>() { { "GUID" } } };

                if (!string.IsNullOrEmpty(_config.CardholderIdField))
                {
                    // The configured field has to be loaded here, or GetPropertyValue below has no
                    // value to read.
                    queryOptions.FieldsToLoad.Add(_config.CardholderIdField);
                }

                // Records are streamed with await foreach. If the stream throws part way, the
                // outer catch keeps the entries already added.
                await foreach (var personnel in _ccure.ExecuteQuery<Personnel>(p => p.LastModifiedTime > lastChanged, queryOptions))
                {
                    try
                    {
                        string cardholderId = string.Empty;

                        if (string.IsNullOrEmpty(_config.CardholderIdField))
                        {
                            // With no id field configured, the cardholder id is the record's
                            // ObjectID as text.
                            cardholderId = personnel.ObjectID.ToString();
                        }
                        else
                        {
                            // Reads the configured property as a string, for example a custom
                            // field that holds an employee number.
                            cardholderId = personnel.GetPropertyValue<string>(_config.CardholderIdField);
                        }

                        // LastModifiedTime is the moment the entry was cached, not the person's
                        // modification time in CCURE.
                        AlrorixCardholder alrorixCardholder = new AlrorixCardholder()
                        {
                            AlrorixCardholderId = cardholderId,
                            InternalCardholderId = personnel.GUID,
                            LastModifiedTime = DateTime.UtcNow
                        };

                        _log.LogDebug($"Adding cardholder to cache: InternalCardholderId=[{alrorixCardholder.InternalCardholderId}] AlrorixCardholderId=[{alrorixCardholder.AlrorixCardholderId}]");
                        alrorixCardholders.Add(alrorixCardholder);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught getting cardholder id information from cardholder", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught caching cardholder information from CCure", ex);
            }

            return alrorixCardholders;
        }

        /// <summary>
        /// Cancels both reconnection tokens first, so any reconnection loop waiting in a delay
        /// wakes with a cancellation and exits. It then stops the listeners and disposes the
        /// context. The dispose call is outside the try, so it runs even when stopping fails.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Cancel any ongoing reconnection attempts
                _accessReconnectionCancellationTokenSource?.Cancel();
                _hardwareReconnectionCancellationTokenSource?.Cancel();
                
                StopAccessEventListener();
                StopHardwareEventListener();
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught ", ex);
            }
            _ccure.Dispose();
        }

        /// <summary>
        /// Creates, names, wires and starts the access listener when none exists, and otherwise
        /// stops and restarts the existing one. It also starts the queue-draining loop the first
        /// time. Failures are logged and rethrown, which the reconnection loop catches and counts
        /// as a failed attempt.
        /// </summary>
        public string StartAccessEventListener()
        {
            _log.LogDebug("Starting access event listener");

            try
            {
                // Create a new one if it doesn't already exist
                if (_accessEventListener == null)
                {
                    _accessEventListener = new CCureHardwareEventQuery<AccessEvent>(_ccure, ACCESS_EVENT_FILTER)
                    {
                        AutoReconnectEnabled = false // Disable built-in reconnection to avoid conflicts
                    };

                    // The prefix keeps this listener's name apart from the hardware listener's
                    // name in log lines such as the one written by StopAccessEventListener.
                    _accessEventListener.ListenerName = $"AccessEvents:{_accessEventListener.ListenerName}";

                    // Add events
                    _accessEventListener.HardwareEventReceived += AccessEventListener_AccessEventReceived;
                    _accessEventListener.OnConnectionEstablished += AccessEventListener_OnConnectionEstablished;
                    _accessEventListener.ConnectionLost += AccessEventListener_ConnectionLost;
                    _accessEventListener.OnErrorReceived += AccessEventListener_OnErrorReceived;
                    // The four handlers are attached before listening starts, so the first
                    // connection-established callback and the first events are not missed.
                    _accessEventListener.StartListen();
                }
                else
                {
                    // When a listener already exists it is stopped and started again, not
                    // replaced. Callers that need a fresh listener must call
                    // StopAccessEventListener first, which sets the field to null.
                    _accessEventListener?.StopListen();
                    _accessEventListener?.StartListen();
                }

                // The queue-draining loop never exits, so only the first call starts it; later
                // starts and reconnections reuse it.
                _accessEventQueueTask ??= Task.Run(() => ProcessAccessEventQueue());

                // Returns a fixed name, whereas StartHardwareEventListener returns the config's
                // subscription id.
                return "CCure";
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught starting access event listener", ex);
                throw;
            }
        }

        /// <summary>
        /// Marks the listener offline and starts reconnection on a pool thread, so the callback
        /// returns at once. If a loop is already running, the new one exits on the flag check.
        /// </summary>
        private void AccessEventListener_OnErrorReceived(Exception ex)
        {
            _log.LogError("Access event listener has an exception", ex.GetBaseException());

            IsAccessEventListenerOnline = false;

            // Attempt automatic reconnection
            _ = Task.Run(async () => await AttemptAccessEventReconnection());
        }

        /// <summary>
        /// Same handling as an error: mark the listener offline and start reconnection on a pool
        /// thread without waiting.
        /// </summary>
        private void AccessEventListener_ConnectionLost(object args)
        {
            _log.LogError("Access event listener lost connection");           

            IsAccessEventListenerOnline = false;

            // Attempt automatic reconnection
            _ = Task.Run(async () => await AttemptAccessEventReconnection());
        }

        /// <summary>
        /// Cancelling the token makes a reconnection loop that is still in Task.Delay throw
        /// OperationCanceledException and leave its loop. Clearing the flag lets a later failure
        /// start a new loop.
        /// </summary>
        private void AccessEventListener_OnConnectionEstablished(object args)
        {
            _log.LogInformation("Access event listener is online");
            IsAccessEventListenerOnline = true;

            // Reset reconnection state on successful connection
            lock (_accessReconnectionLock)
            {
                _isAccessReconnecting = false;
                _accessReconnectionCancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Runs on the listener's thread. A null event is dropped, and a denied event is dropped
        /// unless SendAllAccessEvents is set; everything else is queued. Conversion and publishing
        /// happen on the draining loop, so this callback only filters and enqueues.
        /// </summary>
        private void AccessEventListener_AccessEventReceived(AccessEvent accessEvent)
        {
            // Any callback, even one carrying a null event, counts as proof that the listener is
            // connected, because this line comes before the null check.
            IsAccessEventListenerOnline = true;
            _log.LogDebug($"Event [{accessEvent?.EventUId}] [{accessEvent?.Description}] received");

            if (accessEvent == null)
            {
                _log.LogDebug($"Access event received but is null.  Don't process");
                return;
            }

            _log.LogDebug($"Access event received [{accessEvent.BadgeId}] [{accessEvent.Description}] [{accessEvent.DoorGuid}]");

            // Example: with SendAllAccessEvents false, a denied event returns here. With it true,
            // or with a granted event, the event goes on to the queue.
            if (_config.SendAllAccessEvents == false && accessEvent.AccessGranted == false)
            {
                // Not an access granted event, don't process
                _log.LogDebug("Event isn't an access granted event.  Don't raise event");
                return;
            }
            else
            {
                // Process everything before raising the event
                try
                {
                    _accessEventQueue.Enqueue(accessEvent);
                }
                catch (Exception ex)
                {
                    _log.LogError("Exception caught adding access event to queue", ex);
                }
            }
        }

        /// <summary>
        /// Loops forever. Each pass empties the queue into a batch, sleeps 100 ms when the batch is
        /// empty, and otherwise runs ProcessAccessEvent over the batch in parallel.
        /// Parallel.ForEach blocks until the whole batch is done, so batches never overlap, but
        /// order within a batch is not kept. Events already taken into a batch that throws are not
        /// requeued; the loop logs, waits five seconds and goes on.
        /// </summary>
        private async Task ProcessAccessEventQueue()
        {
            while (true)
            {
                try
                {
                    List<AccessEvent> accessEvents = new List<AccessEvent>();
                    // Dequeues until the queue is empty, so events that arrive while draining join
                    // the same batch.
                    while (_accessEventQueue.TryDequeue(out AccessEvent accessEvent))
                    {
                        accessEvents.Add(accessEvent);
                    }

                    if (accessEvents.Count == 0)
                    {
                        await Task.Delay(100);
                        continue;
                    }

                    // A configured value of -1 means no limit. A value of 0 or below -1 makes this
                    // setter throw ArgumentOutOfRangeException, which sends every pass that has
                    // events into the five-second error wait.
                    var parallelOptions = new ParallelOptions()
                    {
                        MaxDegreeOfParallelism = _config.EventQueueDegreesOfParallelism
                    };

                    // Process events in parallel
                    Parallel.ForEach(accessEvents, parallelOptions, ProcessAccessEvent);
                }
                catch (Exception ex)
                {
                    _log.LogError("Exception caught processing access event queue in parallel, waiting 5 seconds", ex);
                    await Task.Delay(5000); // Add a delay to prevent tight loop on continuous errors
                }
            }
        }

        /// <summary>
        /// Handles one queued event on a parallel worker. It stamps LastAccessEventTime, looks up
        /// the badge property when the id field starts with "Badge", converts the event, drops it
        /// when it has no device id, and publishes it. Each stage has its own try block, so a
        /// failure is logged and this worker goes on to its next event.
        /// </summary>
        private void ProcessAccessEvent(AccessEvent accessEvent)
        {
            try
            {
                try
                {
                    // DateTime.Now gives local time, unlike the UTC times used for the historic
                    // queries. TestConnection reports this value.
                    LastAccessEventTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    _log.LogError("Exception caught setting last event time", ex);
                }

                string cardholderId = string.Empty;

                // Get the cardholder id if defined in the configuration
                if (string.IsNullOrEmpty(_config.CardholderIdField) ||
                    (_config.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // The outer test also lets an empty field name through; this narrower test
                    // means no badge lookup is made when no field is configured.
                    if (!string.IsNullOrEmpty(_config.CardholderIdField) &&
                        _config.CardholderIdField.StartsWith("Badge", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            // The part after the first dot names the badge property. Example:
                            // "Badge.CardNumber" reads "CardNumber". A value of "Badge" with no
                            // dot makes [1] throw IndexOutOfRangeException, which the catch below
                            // logs before processing continues.
                            var badgeValue = accessEvent.GetBadge()?.GetPropertyValue(_config.CardholderIdField.Split('.')[1]);

                            if (badgeValue != null)
                            {
                                cardholderId = badgeValue.ToString();
                            }
                            else
                            {
                                // This branch is reached when GetBadge returns null or the
                                // property value is null, and it ends processing of this event.
                                _log.LogWarning("Cardhodler id wasn't found.  Stop processing");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.LogError("Exception caught getting cardholder id information from badge", ex);
                        }
                    }
                }

                // Making sure a device id is present for alrorix to correlate with the reader
                try
                {
                    var alrorixAccessEvent = accessEvent.GetAlrorixAccessEvent();

                    // An event with no device id cannot be matched to a reader, so it is dropped
                    // here.
                    if (alrorixAccessEvent.DeviceUid == null)
                    {
                        _log.LogWarning("Device UID not defined.  Stop processing");
                        return;
                    }

                    // Wait blocks this worker until every subscriber has finished. A subscriber
                    // failure arrives as an AggregateException and is caught below.
                    PublishAsync(alrorixAccessEvent).Wait();
                }
                catch (Exception ex)
                {
                    _log.LogError("Exception caught converting to alrorix access event", ex);
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught processing access event", ex);
            }
        }

        /// <summary>
        /// Marks the access listener offline, detaches its four handlers, stops it, disposes it and
        /// clears the field. The event queue and its draining loop are left running, so events
        /// already queued are still published.
        /// </summary>
        public void StopAccessEventListener()
        {
            _log.LogError("Stop access event listener");
            try
            {
                IsAccessEventListenerOnline = false;

                // Stop the CCURE listener, connected or not, and detach its handlers so a
                // dropped listener raises no further callbacks
                if (_accessEventListener is not null)
                {
                    _log.LogError("Stopping access event listener [" + _accessEventListener.ListenerName + "]");                       

                    _accessEventListener.HardwareEventReceived -= AccessEventListener_AccessEventReceived;
                    _accessEventListener.OnConnectionEstablished -= AccessEventListener_OnConnectionEstablished;
                    _accessEventListener.ConnectionLost -= AccessEventListener_ConnectionLost;
                    _accessEventListener.OnErrorReceived -= AccessEventListener_OnErrorReceived;
                    _accessEventListener?.StopListen();
                    _accessEventListener?.Dispose();
                }
                // Cleared even when no listener existed, so the next StartAccessEventListener call
                // creates a new one.
                _accessEventListener = null;
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught stopping the access event listener", ex);
            }

            _log.LogWarning("Access event listener stopped");
        }

        /// <summary>
        /// Replaces any existing hardware listener: the old one is stopped and disposed, and any
        /// error doing so is logged and ignored. A new listener is then built with auto-reconnect
        /// off, named, wired to the four callbacks and started. Start failures are logged and
        /// rethrown. On success it returns the config's subscription id, which it has just reset.
        /// </summary>
        public string StartHardwareEventListener()
        {
            _log.LogInformation("Starting hardware event listener");

            try
            {
                if (_hardwareEventListener != null)
                {
                    try
                    {
                        _log.LogDebug("Dispose of existing hardware event listener");

                        _hardwareEventListener?.StopListen();
                        _hardwareEventListener?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught disposing of existing hardware event listener", ex);
                    }
                }

                _log.LogDebug("Initialize hardware event listener");

                _hardwareEventListener = new CCureHardwareEventQuery<StatusChangeEvent>(_ccure, HARDWARE_EVENT_FILTER) 
                { 
                    AutoReconnectEnabled = false 
                };

                // Make sure a unique id is being used
                _hardwareEventListener.ListenerName = $"HardwareEvents:{_hardwareEventListener.ListenerName}";

                _log.LogInformation("Starting hardware event listener");

                // Add events
                _hardwareEventListener.HardwareEventReceived += HardwareEventListener_HardwareEventReceived;
                _hardwareEventListener.OnConnectionEstablished += HardwareEventListener_OnConnectionEstablished;
                _hardwareEventListener.ConnectionLost += HardwareEventListener_ConnectionLost;
                _hardwareEventListener.OnErrorReceived += HardwareEventListener_OnErrorReceived;
                _hardwareEventListener.StartListen();

                // Writes into the shared config object, so any later reader of
                // HardwareEventSubscriptionId sees the reset value.
                _config.HardwareEventSubscriptionId = string.Empty;

            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught starting hardware event listener", ex);
                throw;
            }

            return _config.HardwareEventSubscriptionId;
        }

        /// <summary>
        /// Marks the hardware listener offline and starts its reconnection loop on a pool thread
        /// without waiting.
        /// </summary>
        private void HardwareEventListener_OnErrorReceived(Exception ex)
        {
            _log.LogError("Hardware event listener has an exception", ex.GetBaseException());

            IsHardwareEventListenerOnline = false;

            // Attempt automatic reconnection
            _ = Task.Run(async () => await AttemptHardwareEventReconnection());
        }

        /// <summary>
        /// Handled the same way as an error: mark the listener offline and start reconnection in
        /// the background.
        /// </summary>
        private void HardwareEventListener_ConnectionLost(object args)
        {
            _log.LogError("Hardware event listener lost connection");

            IsHardwareEventListenerOnline = false;
            
            // Attempt automatic reconnection
            _ = Task.Run(async () => await AttemptHardwareEventReconnection());
        }

        /// <summary>
        /// Cancelling the token wakes a hardware reconnection loop that is still waiting and makes
        /// it exit. Clearing the flag allows a later loop to start.
        /// </summary>
        private void HardwareEventListener_OnConnectionEstablished(object args)
        {
            _log.LogDebug("Hardware event listener is online");

            IsHardwareEventListenerOnline = true;
            
            // Reset reconnection state on successful connection
            lock (_hardwareReconnectionLock)
            {
                _isHardwareReconnecting = false;
                _hardwareReconnectionCancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Drops null events. When filters are defined, an event passes only if a pattern matches
        /// its EventText; with no filters every event passes. A passing event is converted and
        /// published on the callback thread, which waits for subscribers because hardware events
        /// skip the queue. A null EventText throws inside the try, and that event is logged and
        /// dropped.
        /// </summary>
        private void HardwareEventListener_HardwareEventReceived(StatusChangeEvent hardwareEvent)
        {
            if (hardwareEvent == null) return;

            try
            {
                _log.LogDebug($"Event received [{hardwareEvent.DeviceUId}] [{hardwareEvent.Description}] [{hardwareEvent.EventText}]");

                if (HardwareEventFilter is not null && HardwareEventFilter.Any())
                {
                    _log.LogDebug("Hardware filter defined. Checking for match");

                    // Filter on the event text
                    var isFound = false;
                    // Pattern rules, all case-sensitive: "*Held*" matches text containing "Held",
                    // "*Forced" matches text ending in "Forced", "Door*" matches text starting
                    // with "Door", and a pattern with no star at either end must equal the whole
                    // text. Replace removes every star, including inner ones. Example: "Door Held
                    // Open" matches "*Held*" but not "Forced*".
                    foreach (var filter in HardwareEventFilter)
                    {
                        // The both-ends rule is checked first, and a hit breaks while a miss
                        // continues, so each filter is tested by exactly one rule and "*x*" is
                        // never treated as a suffix pattern.
                        if (filter.StartsWith('*') && filter.EndsWith('*'))
                        {
                            if (!hardwareEvent.EventText.Contains(filter.Replace("*", string.Empty)))
                            {
                                continue;
                            }
                            else
                            {
                                isFound = true;
                                break;
                            }
                        }

                        if (filter.StartsWith('*'))
                        {
                            if (!hardwareEvent.EventText.EndsWith(filter.Replace("*", string.Empty)))
                            {
                                continue;
                            }
                            else
                            {
                                isFound = true;
                                break;
                            }
                        }

                        if (filter.EndsWith('*'))
                        {
                            if (!hardwareEvent.EventText.StartsWith(filter.Replace("*", string.Empty)))
                            {
                                continue;
                            }
                            else
                            {
                                isFound = true;
                                break;
                            }
                        }

                        if (hardwareEvent.EventText == filter)
                        {
                            isFound = true;
                            break;
                        }
                    }

                    // No pattern matched, so the event goes no further.
                    if (!isFound)
                    {
                        // Don't forward as a message
                        _log.LogDebug("");
                        return;
                    }
                }

                // Found or none defined
                var alrorixEvent = hardwareEvent.GetAlrorixHardwareEvent();
                // Wait blocks the listener callback until every subscriber finishes. A subscriber
                // failure surfaces as an AggregateException that the catch below logs.
                PublishAsync(alrorixEvent).Wait();
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught sending event", ex);
            }
        }

        /// <summary>
        /// Mirrors StopAccessEventListener: marks the hardware listener offline, detaches its
        /// handlers, stops it, disposes it and clears the field, logging any failure.
        /// </summary>
        public void StopHardwareEventListener()
        {
            _log.LogError("Stop hardware event listener");
            try
            {
                IsHardwareEventListenerOnline = false;

                // Stop the CCURE listener, connected or not, and detach its handlers so a
                // dropped listener raises no further callbacks
                if (_hardwareEventListener is not null)
                {
                    _log.LogError("Stop hardware event listener [" + _hardwareEventListener.ListenerName + "]");

                    _hardwareEventListener.HardwareEventReceived -= HardwareEventListener_HardwareEventReceived;
                    _hardwareEventListener.OnConnectionEstablished -= HardwareEventListener_OnConnectionEstablished;
                    _hardwareEventListener.ConnectionLost -= HardwareEventListener_ConnectionLost;
                    _hardwareEventListener.OnErrorReceived -= HardwareEventListener_OnErrorReceived;
                    _hardwareEventListener?.StopListen();
                    _hardwareEventListener?.Dispose();
                }
                _hardwareEventListener = null;
            }
            catch (Exception ex)
            {
                _log.LogError("Exception caught stopping hardware event listener ", ex);
            }
        }

        /// <summary>
        /// While IsApiOnline is false, each call connects by blocking on ConnectAsync. A connection
        /// failure arrives as an AggregateException and leaves the flag false, so the next call
        /// tries again. Once the flag is true, the context's own check runs instead. This method
        /// never lowers the flag, so a failed check reaches the caller.
        /// </summary>
        public void ValidateConnection()
        {
            if (!IsApiOnline)
            {
                _ccure.ConnectAsync().Wait();
                IsApiOnline = true;
            }
            else
            {
                _ccure.ValidateConnection();
            }
        }

        /// <summary>
        /// Takes the processing semaphore, waiting up to two minutes. It then stops the access
        /// listener, disconnects, pauses 30 seconds, connects and restarts the access listener.
        /// Each step's failure is logged and the next step still runs. The hardware listener is not
        /// touched.
        /// </summary>
        private async Task Reconnect()
        {
            try
            {
                if (_processingLock.Wait(TimeSpan.FromMinutes(2)) == true)
                {
                    _log.LogWarning("Stop listeners");
                    // Stop the connectors
                    try
                    {
                        StopAccessEventListener();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught stopping listeners", ex);
                    }

                    _log.LogWarning("Disconnecting from CCure");
                    // Close the connection to CCURE
                    try
                    {
                        _ccure.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught disconnecting from CCure", ex);
                    }

                    // Holds the semaphore for the whole 30-second gap between disconnecting and
                    // connecting again.
                    await Task.Delay(30000);

                    _log.LogWarning("Reconnecting to CCure");
                    // Reconnect to CCURE
                    try
                    {
                        _ccure.Connect();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught reconnecting to CCure", ex);
                    }

                    _log.LogWarning("Start listeners");
                    // Restart the listeners            
                    try
                    {
                        StartAccessEventListener();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Exception caught stopping listeners", ex);
                    }
                }
                else
                {
                    _log.LogWarning("Unable to get lock.");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_processingLock.CurrentCount == 0)
                {
                    // Release the lock if it is still held
                    _log.LogDebug("Releasing lock.");
                    _processingLock.Release();
                }
            }
        }

        // Publisher
        public void Subscribe(ISubscriber<AlrorixHardwareEvent> subscriber)
        {
            // Duplicates are ignored, so a subscriber receives each message once however many
            // times it subscribes. Membership is decided by the list's equality check.
            if (_hardwareEventSubscribers.Contains(subscriber) == false)
            {
                _hardwareEventSubscribers.Add(subscriber);
            }
        }

        public void Unsubscribe(ISubscriber<AlrorixHardwareEvent> subscriber)
        {
            // Removing a subscriber that is not in the list does nothing.
            if (_hardwareEventSubscribers.Contains(subscriber))
            {
                _hardwareEventSubscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Starts OnMessageAsync for every subscriber before awaiting any of them, so the
        /// subscribers run concurrently. A subscriber that throws before returning its task is
        /// logged and skipped. If any returned task faults, WhenAll throws after all tasks
        /// complete. With no subscribers it completes at once.
        /// </summary>
        public async Task PublishAsync(AlrorixHardwareEvent message)
        {
            var tasks = new List<Task>();

            foreach (var s in _hardwareEventSubscribers)
            {
                try
                {
                    // Enqueue the message for parallel processing by each subscriber
                    tasks.Add(s.OnMessageAsync(message));
                }
                catch (Exception ex)
                {
                    _log.LogError($"Error publishing message to subscriber {s.GetType().Name}.", ex);
                }
            }

            // Wait for all tasks to complete
            await Task.WhenAll(tasks);
        }

        // Subscribers
        public void Subscribe(ISubscriber<AlrorixAccessEvent> subscriber)
        {
            if (_accessEventSubscribers.Contains(subscriber) == false)
            {
                _accessEventSubscribers.Add(subscriber);
            }
        }

        public void Unsubscribe(ISubscriber<AlrorixAccessEvent> subscriber)
        {
            if (_accessEventSubscribers.Contains(subscriber))
            {
                _accessEventSubscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Same fan-out as the hardware overload, over the access subscribers: start every
        /// subscriber's task, then await them all together.
        /// </summary>
        public async Task PublishAsync(AlrorixAccessEvent message)
        {
            var tasks = new List<Task>();

            foreach (var s in _accessEventSubscribers)
            {
                try
                {
                    // Enqueue the message for parallel processing by each subscriber
                    tasks.Add(s.OnMessageAsync(message));
                }
                catch (Exception ex)
                {
                    _log.LogError($"Error publishing message to subscriber {s.GetType().Name}.", ex);
                }
            }

            // Wait for all tasks to complete
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Only one loop proceeds while the flag is set. Each pass waits out a backoff, checks the
        /// connection, removes any existing listener and starts a new one. It exits once the
        /// listener is marked online or the token is cancelled, which the connection-established
        /// callback does. Delays are min(5·2^(n−1), 300) seconds plus up to 10% jitter, truncated:
        /// attempts one to six wait 5, 10–10, 20–21, 40–43, 80–87 and 160–175 seconds; from the
        /// seventh attempt on, 300–329 seconds.
        /// </summary>
        private async Task AttemptAccessEventReconnection()
        {
            lock (_accessReconnectionLock)
            {
                if (_isAccessReconnecting)
                {
                    _log.LogDebug("Access event reconnection already in progress, skipping");
                    return;
                }
                _isAccessReconnecting = true;
                
                // Cancel any previous reconnection attempt
                _accessReconnectionCancellationTokenSource?.Cancel();
                _accessReconnectionCancellationTokenSource = new CancellationTokenSource();
            }

            // Read after leaving the lock; the source created just above belongs to this loop.
            var cancellationToken = _accessReconnectionCancellationTokenSource.Token;
            int attemptCount = 0;
            var random = new Random();

            _log.LogWarning("Starting access event listener reconnection process (will retry indefinitely)");

            while (!IsAccessEventListenerOnline && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    attemptCount++;
                    
                    // Exponential backoff with jitter: max 5 minutes, minimum 5 seconds
                    var baseDelay = Math.Min(5 * Math.Pow(2, attemptCount - 1), 300);
                    var jitter = random.NextDouble() * 0.1 * baseDelay; // Add up to 10% jitter
                    var delay = (int)(baseDelay + jitter);
                    
                    _log.LogInformation($"Access event reconnection attempt {attemptCount} in {delay} seconds");
                    
                    // Cancelling the token ends this wait early with OperationCanceledException,
                    // which is caught below and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        _log.LogInformation("Access event reconnection cancelled");
                        break;
                    }

                    _log.LogInformation($"Attempting to reconnect access event listener (attempt {attemptCount})");

                    // Test connection first
                    try
                    {
                        // If the connection check fails, the pass continues to the next attempt,
                        // which gets a longer backoff.
                        ValidateConnection();
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Connection validation failed during access reconnection attempt");
                        continue;
                    }

                    // Clean up existing listener if it exists
                    try
                    {
                        if (_accessEventListener != null)
                        {
                            _log.LogDebug("Cleaning up existing access listener before reconnection");
                            // StopAccessEventListener clears the field, so the start below builds
                            // a new listener instead of restarting the old one.
                            StopAccessEventListener();
                            await Task.Delay(1000, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Error during cleanup before reconnection, continuing anyway");
                    }

                    // Restart the listener
                    StartAccessEventListener();

                    // The flag is normally set later by the connection-established callback, so
                    // this check often fails. The loop condition, or the cancellation that
                    // callback triggers, then ends the loop on a later pass.
                    if (IsAccessEventListenerOnline)
                    {
                        _log.LogInformation($"Successfully reconnected access event listener after {attemptCount} attempts");
                        break;
                    }
                    else
                    {
                        _log.LogWarning($"Access event listener restart did not establish connection on attempt {attemptCount}");
                        // Continue to next attempt
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.LogInformation("Access event reconnection cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, $"Access event reconnection attempt {attemptCount} failed");
                    // Continue to next attempt
                }
            }

            // The flag is cleared however the loop ended, so a later failure callback can start a
            // new loop.
            lock (_accessReconnectionLock)
            {
                _isAccessReconnecting = false;
            }

            if (!IsAccessEventListenerOnline && !cancellationToken.IsCancellationRequested)
            {
                _log.LogError($"Access event reconnection stopped without success after {attemptCount} attempts");
            }
        }

        /// <summary>
        /// Mirrors AttemptAccessEventReconnection for the hardware listener, with the same guard,
        /// the same backoff of 5, 10, 20 … seconds capped at 300 plus up to 10% jitter, and the
        /// same exit on the online flag or on cancellation. StartHardwareEventListener rebuilds the
        /// listener even without the cleanup step.
        /// </summary>
        private async Task AttemptHardwareEventReconnection()
        {
            lock (_hardwareReconnectionLock)
            {
                if (_isHardwareReconnecting)
                {
                    _log.LogDebug("Hardware event reconnection already in progress, skipping");
                    return;
                }
                _isHardwareReconnecting = true;
                
                // Cancel any previous reconnection attempt
                _hardwareReconnectionCancellationTokenSource?.Cancel();
                _hardwareReconnectionCancellationTokenSource = new CancellationTokenSource();
            }

            // This token belongs to the source created above for this loop; the
            // connection-established callback or Dispose cancels it.
            var cancellationToken = _hardwareReconnectionCancellationTokenSource.Token;
            int attemptCount = 0;
            var random = new Random();

            _log.LogWarning("Starting hardware event listener reconnection process (will retry indefinitely)");

            while (!IsHardwareEventListenerOnline && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    attemptCount++;
                    
                    // Exponential backoff with jitter: max 5 minutes, minimum 5 seconds
                    var baseDelay = Math.Min(5 * Math.Pow(2, attemptCount - 1), 300);
                    var jitter = random.NextDouble() * 0.1 * baseDelay; // Add up to 10% jitter
                    var delay = (int)(baseDelay + jitter);
                    
                    _log.LogInformation($"Hardware event reconnection attempt {attemptCount} in {delay} seconds");
                    
                    await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        _log.LogInformation("Hardware event reconnection cancelled");
                        break;
                    }

                    _log.LogInformation($"Attempting to reconnect hardware event listener (attempt {attemptCount})");

                    // Test connection first
                    try
                    {
                        ValidateConnection();
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Connection validation failed during hardware reconnection attempt");
                        continue;
                    }

                    // Clean up existing listener if it exists
                    try
                    {
                        if (_hardwareEventListener != null)
                        {
                            _log.LogDebug("Cleaning up existing hardware listener before reconnection");
                            // Stopping first detaches the old listener's handlers, so it cannot
                            // flip the online flag or start another loop while it is torn down.
                            StopHardwareEventListener();
                            await Task.Delay(1000, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Error during cleanup before reconnection, continuing anyway");
                    }

                    // Restart the listener
                    StartHardwareEventListener();

                    // The online flag is set later by a callback, as for the access listener; a
                    // start that throws is logged by the catch below and the loop goes on.
                    if (IsHardwareEventListenerOnline)
                    {
                        _log.LogInformation($"Successfully reconnected hardware event listener after {attemptCount} attempts");
                        break;
                    }
                    else
                    {
                        _log.LogWarning($"Hardware event listener restart did not establish connection on attempt {attemptCount}");
                        // Continue to next attempt
                    }
                }
                catch (OperationCanceledException)
                {
                    _log.LogInformation("Hardware event reconnection cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, $"Hardware event reconnection attempt {attemptCount} failed");
                    // Continue to next attempt
                }
            }

            lock (_hardwareReconnectionLock)
            {
                // Cleared on every exit path, so the next connection loss can start a fresh loop.
                _isHardwareReconnecting = false;
            }

            if (!IsHardwareEventListenerOnline && !cancellationToken.IsCancellationRequested)
            {
                _log.LogError($"Hardware event reconnection stopped without success after {attemptCount} attempts");
            }
        }

        /// <summary>
        /// Checks or opens the connection, then reports the API and listener flags and the last
        /// access event time. On failure it returns an object of a different shape, with Success
        /// false and the exception message, so callers must handle both shapes. The method
        /// completes synchronously, since both results come from Task.FromResult.
        /// </summary>
        public async Task<object> TestConnection()
        {
            try
            {
                ValidateConnection();

                return await Task.FromResult(new
                {
                    IsApiOnline,
                    IsAccessEventListenerOnline,
                    IsHardwareEventListenerOnline,
                    LastAccessEventTime
                });
            }
            catch (Exception ex)
            {
                return await Task.FromResult(new { Success = false, Message = $"{ex.Message}" });
            }
        }
    }
}
