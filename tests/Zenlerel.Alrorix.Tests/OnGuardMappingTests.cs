/*
 * Checks the extension methods that turn Lnl_Reader, OaHardwareEvent and Lnl_LoggedEvent records
 * into reader, access event and hardware event models. The key point is that a reader and the
 * events from it get the same DeviceUid, so events can be matched to readers; the test also pins
 * which source fields fill the ids, the badge, the subdevice and the AdditionalDetails entries.
 */
using Xunit;
using Zenlerel.Alrorix.Export.Pacs.LenelOpenAccess;
using ZenlerelLib.LnlOpenAccess;

namespace Zenlerel.Alrorix.Tests;

/// <summary>The OnGuard mappers.</summary>
public class OnGuardMappingTests
{
    [Fact]
    public void Readers_and_events_share_the_panel_device_key()
    {
        // DeviceUid joins the panel and the reader with an underscore: PanelID "3" and ReaderID
        // "7" give "3_7".
        var readers = new List<Lnl_Reader> { new() { Name = "Lobby", PanelID = "3", ReaderID = "7" }, new() { Name = "Dock", PanelID = "4", ReaderID = "1" } }.GetReaders();
        Assert.Equal(new[] { "3_7", "4_1" }, readers.Select(r => r.DeviceUid));
        Assert.Equal(("Lobby", "3", "7"), (readers[0].Description, readers[0].PanelId, readers[0].ReaderId));

        var time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        // controller_id and device_id carry the same 3 and 7 as PanelId and DeviceId, so this test
        // does not show which pair the key is taken from.
        var hardware = new OaHardwareEvent { controller_id = 3, device_id = 7, subdevice_id = 2, PanelId = 3, DeviceId = 7, serial_number = 42, badge_id = 1001, Description = "Door Forced Open", source = "host", UtcTime = time };
        var access = hardware.GetAccessEvent("E1");
        // The argument "E1" becomes CardholderUid; serial_number 42 becomes EventId "42" and
        // badge_id 1001 becomes BadgeId "1001".
        Assert.Equal(("3_7", "42", "1001", "E1", time), (access.DeviceUid, access.EventId, access.BadgeId, access.CardholderUid, access.ArrivalTime));

        var logged = new Lnl_LoggedEvent { PanelId = 3, DeviceId = 7, SerialNumber = 43, CardNumber = 1002, SecondaryDeviceId = 5, Description = "Access Granted" };
        // A logged event takes BadgeId from CardNumber, 1002 giving "1002", and builds the same
        // "3_7" key from PanelId and DeviceId.
        Assert.Equal(("3_7", "1002", "E2"), (logged.GetAccessEvent("E2").DeviceUid, logged.GetAccessEvent("E2").BadgeId, logged.GetAccessEvent("E2").CardholderUid));

        var fromLive = hardware.GetHardwareEvent("Alarm");
        Assert.Equal(("3_7", "2", "Door Forced Open"), (fromLive.DeviceUid, fromLive.SubdeviceId, fromLive.EventText));
        // For a live event, source goes to CommServerHostName, TroubleCode is -1 and the argument
        // becomes Class.
        Assert.Equal(("host", -1, "Alarm"), (fromLive.AdditionalDetails["CommServerHostName"], fromLive.AdditionalDetails["TroubleCode"], fromLive.AdditionalDetails["Class"]));
        var fromLog = logged.GetHardwareEvent();
        // A logged event takes SubdeviceId from SecondaryDeviceId, 5 giving "5"; with no argument,
        // Class is an empty string.
        Assert.Equal(("3_7", "5", ""), (fromLog.DeviceUid, fromLog.SubdeviceId, fromLog.AdditionalDetails["Class"]));
    }
}
