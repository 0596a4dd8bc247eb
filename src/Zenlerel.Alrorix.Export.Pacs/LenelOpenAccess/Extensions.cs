using Zenlerel.Alrorix.Common.Models;
using Zenlerel.Alrorix.Common.Models.Database;
using ZenlerelLib.LnlOpenAccess;
using System.Reflection;
using Task = System.Threading.Tasks.Task;

namespace Zenlerel.Alrorix.Export.Pacs.LenelOpenAccess;

/// <summary>
/// extension methods for Onguard Profile delegates.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Logger object.
    /// </summary>
    private static readonly log4net.ILog log =
        log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    /// <summary>
    /// Returns a generic reader.
    /// </summary>
    /// <param name="lnlReader">an in-filled reader from Onguard</param>
    /// <returns>a generic reader</returns>
    public static AlrorixReader GetReader(this Lnl_Reader lnlReader)
    {
        // DeviceUid is "{PanelID}_{ReaderID}", e.g. panel 3 and reader 7 give "3_7"; it must match
        // the format the event mappers build so events can be joined to readers.
        return new AlrorixReader
        {
            Description = lnlReader.Name,
            DeviceUid = $"{lnlReader.PanelID}_{lnlReader.ReaderID}",
            ReaderId = lnlReader.ReaderID,
            PanelId = lnlReader.PanelID,
        };
    }
    
    /// <summary>
    /// Returns a collection of generic readers from  a collection of Onguard readers
    /// </summary>
    /// <param name="lnl_Readers">a collection of Onguard readers</param>
    /// <returns>a collection of generic readers</returns>
    public static List<AlrorixReader> GetReaders(this List<Lnl_Reader> lnl_Readers)
    {
        var readers = new List<AlrorixReader>();
        // Output order and count follow the input list one for one.
        foreach (var lnl_Reader in lnl_Readers)
        {
            readers.Add(lnl_Reader.GetReader());
        }

        return readers;
    }


    /// <summary>
    /// Returns a generic access event object from an Onguard one
    /// </summary>
    /// <param name="lnlEvent"></param>
    /// <param name="cardholderId"></param>
    /// <returns></returns>
    public static AlrorixAccessEvent GetAccessEvent(this OaHardwareEvent lnlEvent, string cardholderId = "")
    {
        // DeviceUid uses controller_id and device_id in the same "panel_device" form as GetReader,
        // while DeviceId and PanelId are taken from the separate DeviceId and PanelId properties.
        return new AlrorixAccessEvent
        {
            ArrivalTime = lnlEvent.UtcTime,
            EventId = lnlEvent.serial_number.ToString(),
            BadgeId = lnlEvent.badge_id.ToString(),
            DeviceUid = $"{lnlEvent.controller_id}_{lnlEvent.device_id}",
            DeviceId = lnlEvent.DeviceId.ToString(),
            PanelId = lnlEvent.PanelId.ToString(),
            ReceivedTime = DateTime.UtcNow,
            CardholderUid = cardholderId
        };
    }

    /// <summary>
    /// Logged-event variant; it builds the same "panel_device" key from PanelId and DeviceId.
    /// </summary>
    public static AlrorixAccessEvent GetAccessEvent(this Lnl_LoggedEvent lnlEvent, string cardholderId)
    {
        return new AlrorixAccessEvent
        {
            ArrivalTime = lnlEvent.UtcTime,
            EventId = lnlEvent.SerialNumber.ToString(),
            BadgeId = lnlEvent.CardNumber.ToString(),
            DeviceUid = $"{lnlEvent.PanelId}_{lnlEvent.DeviceId}",
            DeviceId = lnlEvent.DeviceId.ToString(),
            PanelId = lnlEvent.PanelId.ToString(),
            ReceivedTime = DateTime.UtcNow,
            CardholderUid = cardholderId
        };
    }

    /// <summary>
    /// turns an Onguard hardware event into a generic hardware event.
    /// </summary>
    /// <param name="lnlEvent"></param>
    /// <param name="eventTypeText"></param>
    /// <returns></returns>
    public static AlrorixHardwareEvent GetHardwareEvent(this OaHardwareEvent lnlEvent, string eventTypeText = "")
    {
        //this code is deliberately verbose for clarity and maintainability

        var hardwareEvent = new AlrorixHardwareEvent
        {
            ArrivalTime = lnlEvent.UtcTime,
            ReceivedTime = DateTime.UtcNow,
            EventId = lnlEvent.serial_number.ToString(),
            DeviceUid = $"{lnlEvent.controller_id}_{lnlEvent.device_id}",
            EventText = lnlEvent.Description,
            SubdeviceId = lnlEvent.subdevice_id.ToString(),
            DeviceId = lnlEvent.device_id.ToString(),
            PanelId = lnlEvent.PanelId.ToString(),
            AdditionalDetails = new Dictionary<string, object>
            {
                { "CommServerHostName", lnlEvent.source },
                { "Description", lnlEvent.Description },
                { "DeviceID", lnlEvent.device_id },
                { "EventText", lnlEvent.EventText },
                { "PanelID", lnlEvent.controller_id },
                { "SecondaryDeviceID", lnlEvent.SecondaryDeviceId },
                { "SegmentID", lnlEvent.segment_id },
                { "SerialNumber", lnlEvent.serial_number },
                { "SubType", lnlEvent.event_subtype },
                { "Time", lnlEvent.Time },
                { "TIME_CREATED", lnlEvent.timestamp },
                { "TroubleCode", -1 },
                { "Type", lnlEvent.Type },
                { "Class", eventTypeText }
            }
        };

        // TroubleCode is always -1 and Class falls back to an empty string when no event type text
        // is given.
        return hardwareEvent;
    }

    /// <summary>
    /// turns an Onguard hardware event into a generic hardware event.
    /// </summary>
    /// <param name="lnlEvent"></param>
    /// <param name="eventTypeText"></param>
    /// <returns></returns>
    public static AlrorixHardwareEvent GetHardwareEvent(this Lnl_LoggedEvent lnlEvent, string eventTypeText = "")
    {
        //this code is deliberately verbose for clarity and maintainability

        var hardwareEvent = new AlrorixHardwareEvent
        {
            ArrivalTime = lnlEvent.UtcTime,
            ReceivedTime = DateTime.UtcNow,
            EventId = lnlEvent.SerialNumber.ToString(),
            DeviceUid = $"{lnlEvent.PanelId}_{lnlEvent.DeviceId}",
            EventText = lnlEvent.Description,
            SubdeviceId = lnlEvent.SecondaryDeviceId.ToString(),
            DeviceId = lnlEvent.DeviceId.ToString(),
            PanelId = lnlEvent.PanelId.ToString(),
            AdditionalDetails = new Dictionary<string, object>
            {
                { "CommServerHostName", "" },
                { "Description", lnlEvent.Description },
                { "DeviceID", lnlEvent.DeviceId },
                { "EventText", lnlEvent.EventText },
                { "PanelID", lnlEvent.PanelId },
                { "SecondaryDeviceID", lnlEvent.SecondaryDeviceId },
                { "SegmentID", lnlEvent.SegmentId },
                { "SerialNumber", lnlEvent.SerialNumber },
                { "SubType", lnlEvent.SubType },
                { "Time", lnlEvent.Time },
                { "TIME_CREATED", lnlEvent.Time },
                { "TroubleCode", -1 },
                { "Type", lnlEvent.Type },
                { "Class", eventTypeText }
            }
        };

        return hardwareEvent;
    }
}
