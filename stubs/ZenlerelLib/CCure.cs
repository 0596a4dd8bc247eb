// Stand-in for the maker's CCure 9000 SDK (ZenlerelLib.CCure) and for the CCure server behind it.
// The "server" is a JSON data file named by PacsConfig.DataFile: doors, personnel with their
// property bags, live access events with their badges, live status-change events, and historic
// access and journal events. The file is read again on every query, so a change to it shows as a
// change on the server. Only the members this service calls are here.
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZenlerelLib.PacsCmn;

namespace ZenlerelLib.CCure
{
    public enum AccessDirection { Unknown, Entry, Exit }

    public enum CommunicationStatus { Unknown, Online, Offline }

    public class Door
    {
        public string GUID { get; set; }
        public string Name { get; set; }
    }

    public class Controller
    {
        public string GUID { get; set; }
        public string Name { get; set; }
    }

    public class Badge
    {
        public Dictionary<string, object> Properties { get; set; } = new();

        public object GetPropertyValue(string name) => Properties.TryGetValue(name, out var value) ? value : null;
    }

    public class Personnel
    {
        public int ObjectID { get; set; }
        public string GUID { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new();

        public T GetPropertyValue<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value is null)
            {
                return default;
            }

            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public class AccessEvent
    {
        public string EventUId { get; set; }
        public string Description { get; set; }
        public string BadgeId { get; set; }
        public string DoorGuid { get; set; }
        public string PersonnelGuid { get; set; }
        public bool AccessGranted { get; set; }
        public DateTime UtcTime { get; set; }
        public AccessDirection Direction { get; set; }
        public Badge Badge { get; set; }

        public Badge GetBadge() => Badge;
    }

    public class HistoricAccessEvent
    {
        public string GUID { get; set; }
        public string BadgeId { get; set; }
        public string DoorGuid { get; set; }
        public string PersonnelGuid { get; set; }
        public bool? AccessGranted { get; set; }
        public DateTime UtcTime { get; set; }
        public AccessDirection Direction { get; set; }
    }

    public class JournalEvent
    {
        public string GUID { get; set; }
        public string Description { get; set; }
        public string PrimaryObjectIdentity { get; set; }
        public string EventText { get; set; }
        public string ClassType { get; set; }
        public string Name { get; set; }
        public DateTime MessageUTC { get; set; }
    }

    public class MessageObject
    {
        public string ClassType { get; set; }
        public string Name { get; set; }
    }

    public class Notification
    {
        public List<MessageObject> MessageObjects { get; set; } = new();
    }

    public class StatusChangeEvent
    {
        public string DeviceUId { get; set; }
        public string DeviceId { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
        public DateTime UtcTime { get; set; }
        public CommunicationStatus CommunicationStatus { get; set; }
        public Notification Notification { get; set; } = new();
    }

    public class CCureQueryOptions
    {
        public List<string> FieldsToLoad { get; set; } = new();
    }

    /// <summary>Declared by the client but not used by it.</summary>
    public class CCureApiMonitor
    {
    }

    /// <summary>The content of the data file.</summary>
    public class CCureServerData
    {
        public List<Door> Doors { get; set; } = new();
        public List<Personnel> Personnel { get; set; } = new();
        public List<AccessEvent> AccessEvents { get; set; } = new();
        public List<StatusChangeEvent> StatusChangeEvents { get; set; } = new();
        public List<HistoricAccessEvent> HistoricAccessEvents { get; set; } = new();
        public List<JournalEvent> JournalEvents { get; set; } = new();
    }

    public class CCureContext : IDisposable
    {
        private readonly string _dataFile;
        private readonly Dictionary<Type, int> _liveEventsDelivered = new();

        public CCureContext(PacsConfig config)
        {
            _dataFile = Path.Combine(AppContext.BaseDirectory, config.DataFile ?? string.Empty);
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            Read();
            IsConnected = true;
        }

        public Task ConnectAsync() => Task.Run(Connect);

        public void ValidateConnection()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not connected to the CCure server");
            }

            Read();
        }

        public void Disconnect() => IsConnected = false;

        public void Dispose() => Disconnect();

        public IEnumerable<T> GetInstances<T>() => Objects<T>(Connected());

        public async IAsyncEnumerable<T> ExecuteQuery<T>(Expression<Func<T, bool>> expression, CCureQueryOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var match = expression.Compile();
            foreach (var item in Objects<T>(Connected()).Where(match))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return item;
            }
        }

        public IEnumerable<HistoricAccessEvent> GetHistoricAccessEvents(DateTime from, DateTime to) =>
            Connected().HistoricAccessEvents.Where(e => e.UtcTime >= from && e.UtcTime <= to);

        public IEnumerable<JournalEvent> GetHistoricEvents(DateTime from, DateTime to) =>
            Connected().JournalEvents.Where(e => e.MessageUTC >= from && e.MessageUTC <= to);

        /// <summary>The live events of type T that no listener on this context has had yet.</summary>
        internal List<T> TakeLiveEvents<T>()
        {
            lock (_liveEventsDelivered)
            {
                var events = Objects<T>(Connected()).ToList();
                _liveEventsDelivered.TryGetValue(typeof(T), out var delivered);
                _liveEventsDelivered[typeof(T)] = events.Count;
                return events.Skip(delivered).ToList();
            }
        }

        private CCureServerData Connected()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not connected to the CCure server");
            }

            return Read();
        }

        private CCureServerData Read()
        {
            if (!File.Exists(_dataFile))
            {
                throw new InvalidOperationException($"CCure server unreachable: no data file [{_dataFile}]");
            }

            return JsonConvert.DeserializeObject<CCureServerData>(File.ReadAllText(_dataFile)) ?? new CCureServerData();
        }

        private static IEnumerable<T> Objects<T>(CCureServerData data)
        {
            IEnumerable<object> objects = typeof(T).Name switch
            {
                nameof(Door) => data.Doors,
                nameof(Personnel) => data.Personnel,
                nameof(AccessEvent) => data.AccessEvents,
                nameof(StatusChangeEvent) => data.StatusChangeEvents,
                _ => throw new NotSupportedException($"The CCure server holds no {typeof(T).Name} objects")
            };
            return objects.Cast<T>();
        }
    }

    /// <summary>
    /// A live event subscription. StartListen on a connected context reports the connection, then
    /// delivers each event of type T in the data file that this context has not delivered yet; on a
    /// context that is not connected it reports an error.
    /// </summary>
    public class CCureHardwareEventQuery<T> : IDisposable
    {
        private readonly CCureContext _context;

        public CCureHardwareEventQuery(CCureContext context, string filter)
        {
            _context = context;
        }

        public bool AutoReconnectEnabled { get; set; } = true;
        public string ListenerName { get; set; } = Guid.NewGuid().ToString("N");
        public string ConnectionStatus { get; private set; } = "Disconnected";

        public event Action<T> HardwareEventReceived;
        public event Action<object> OnConnectionEstablished;
#pragma warning disable CS0067 // the data file never loses its connection
        public event Action<object> ConnectionLost;
#pragma warning restore CS0067
        public event Action<Exception> OnErrorReceived;

        public void StartListen()
        {
            List<T> events;
            try
            {
                events = _context.TakeLiveEvents<T>();
            }
            catch (Exception ex)
            {
                OnErrorReceived?.Invoke(ex);
                return;
            }

            ConnectionStatus = "Connected";
            OnConnectionEstablished?.Invoke(this);
            foreach (var e in events)
            {
                HardwareEventReceived?.Invoke(e);
            }
        }

        public void StopListen() => ConnectionStatus = "Disconnected";

        public void Dispose() => StopListen();
    }
}
