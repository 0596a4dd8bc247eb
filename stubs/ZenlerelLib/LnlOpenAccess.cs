// Stand-in for the maker's ZenlerelLib.LnlOpenAccess library: the OnGuard records as plain data.
namespace ZenlerelLib.LnlOpenAccess
{
    public class Lnl_Reader
    {
        public string Name { get; set; }
        public string PanelID { get; set; }
        public string ReaderID { get; set; }
    }

    public class OaHardwareEvent
    {
        public DateTime UtcTime { get; set; }
        public long serial_number { get; set; }
        public long badge_id { get; set; }
        public int controller_id { get; set; }
        public int device_id { get; set; }
        public int subdevice_id { get; set; }
        public int DeviceId { get; set; }
        public int PanelId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public int segment_id { get; set; }
        public int event_subtype { get; set; }
        public int Type { get; set; }
        public string source { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
        public string Time { get; set; }
        public string timestamp { get; set; }
    }

    public class Lnl_LoggedEvent
    {
        public DateTime UtcTime { get; set; }
        public long SerialNumber { get; set; }
        public long CardNumber { get; set; }
        public int PanelId { get; set; }
        public int DeviceId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public int SegmentId { get; set; }
        public int SubType { get; set; }
        public int Type { get; set; }
        public string Description { get; set; }
        public string EventText { get; set; }
        public string Time { get; set; }
    }
}
