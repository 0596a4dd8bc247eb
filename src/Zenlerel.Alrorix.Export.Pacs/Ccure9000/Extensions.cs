/*
 * Converts CCure access events, journal entries, status changes and doors into the program's own
 * Alrorix access event, hardware event and reader models. Each method is a stateless extension
 * that builds one new output object per input, stamps ReceivedTime with the current UTC clock, and
 * fills fields that have no source with empty strings. The list methods loop over their input and
 * call the single-item converters, so a change to one converter also changes its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlerel.Alrorix.Common.Models;
using Zenlerel.Alrorix.Common.Models.Database;
using ZenlerelLib.CCure;

namespace Zenlerel.Alrorix.Export.Pacs.Ccure9000
{
    internal static class Extensions
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Copies the event's GUID, UTC time, badge, personnel GUID and door GUID. Direction
        /// becomes the name of the matching AlrorixAccessDirection member, so AccessDirection.Entry
        /// gives "Entry", and any value other than Entry or Exit gives "Unknown". DeviceId and
        /// PanelId are left empty.
        /// </summary>
        internal static AlrorixAccessEvent GetAlrorixAccessEvent(this HistoricAccessEvent inEvent, string cardholderId = "")
        {
            return new AlrorixAccessEvent()
                   {
                       EventId = inEvent.GUID,
                       ArrivalTime = inEvent.UtcTime,
                       BadgeId = inEvent.BadgeId,
                       ReceivedTime = DateTime.UtcNow,
                       CardholderUid = inEvent.PersonnelGuid,
                       DeviceUid = inEvent.DoorGuid,
                       DeviceId = string.Empty,
                       PanelId = string.Empty,
                       Direction = inEvent.Direction switch
                                   {
                                       AccessDirection.Entry => AlrorixAccessDirection.Entry.ToString(),
                                       AccessDirection.Exit => AlrorixAccessDirection.Exit.ToString(),
                                       _ => AlrorixAccessDirection.Unknown.ToString()
                                   }
                   };
        }


        /// <summary>
        /// Same mapping as the historic-event overload, except that EventId comes from EventUId.
        /// Keep the two overloads in step when adding or changing fields.
        /// </summary>
        internal static AlrorixAccessEvent GetAlrorixAccessEvent(this AccessEvent inEvent, string cardholderId = "")
        {
            return new AlrorixAccessEvent()
                   {
                       EventId = inEvent.EventUId,
                       ArrivalTime = inEvent.UtcTime,
                       BadgeId = inEvent.BadgeId,
                       ReceivedTime = DateTime.UtcNow,
                       CardholderUid = inEvent.PersonnelGuid,
                       DeviceUid = inEvent.DoorGuid,
                       DeviceId = string.Empty,
                       PanelId = string.Empty,
                       Direction = inEvent.Direction switch
                                   {
                                       AccessDirection.Entry => AlrorixAccessDirection.Entry.ToString(),
                                       AccessDirection.Exit => AlrorixAccessDirection.Exit.ToString(),
                                       _ => AlrorixAccessDirection.Unknown.ToString()
                                   }
                   };
        }


        /// <summary>
        /// Keeps only entries whose Description equals "ObjectChangedState" under an invariant,
        /// case-insensitive comparison, so "objectchangedstate" also passes. All other journal
        /// entries are dropped. An empty input gives an empty list, and a null list makes Where
        /// throw.
        /// </summary>
        internal static List<AlrorixHardwareEvent> GetAlrorixHardwareEventList(this List<JournalEvent> inEvents)
        {
            List<AlrorixHardwareEvent> eventOutput = new List<AlrorixHardwareEvent>();

            foreach (var item in inEvents.Where(i => string.Equals(i.Description, "ObjectChangedState", StringComparison.InvariantCultureIgnoreCase)))
            {
                eventOutput.Add(GetAlrorixHardwareEvent(item));
            }

            return eventOutput;
        }


        /// <summary>
        /// The primary object identity fills both DeviceUid and DeviceId, and EventId reuses the
        /// journal GUID. Converting the same entry twice therefore gives the same EventId.
        /// </summary>
        internal static AlrorixHardwareEvent GetAlrorixHardwareEvent(this JournalEvent inEvent)
        {
            AlrorixHardwareEvent eventOutput = new ();

            eventOutput.DeviceUid = inEvent.PrimaryObjectIdentity;
            eventOutput.DeviceId = inEvent.PrimaryObjectIdentity; // $HARDCODED
            eventOutput.PanelId = string.Empty;                   // $HARDCODED
            eventOutput.SubdeviceId = string.Empty;               // $HARDCODED

            eventOutput.EventText = inEvent.EventText;
            eventOutput.EventId = inEvent.GUID;
            eventOutput.ArrivalTime = inEvent.MessageUTC;
            eventOutput.ReceivedTime = DateTime.UtcNow;

            eventOutput.AdditionalDetails = new Dictionary<string, object>();
            // The same four AdditionalDetails keys are written by the StatusChangeEvent overload,
            // so both kinds of hardware event have one shape. Here the status is an empty string
            // because this conversion takes no status from the journal entry.
            eventOutput.AdditionalDetails.Add("CommunicataionStatus", "");
            eventOutput.AdditionalDetails.Add("Description", inEvent.Description);
            eventOutput.AdditionalDetails.Add("ClassType", inEvent.ClassType);
            eventOutput.AdditionalDetails.Add("Device", inEvent.Name);

            return eventOutput;
        }


        internal static AlrorixHardwareEvent GetAlrorixHardwareEvent(this StatusChangeEvent inEvent)
        {
            AlrorixHardwareEvent eventOutput = new();

            eventOutput.DeviceUid = inEvent.DeviceUId;
            eventOutput.DeviceId = inEvent.DeviceId;
            eventOutput.PanelId = string.Empty;     // $HARDCODED
            eventOutput.SubdeviceId = string.Empty; // $HARDCODED

            eventOutput.EventText = inEvent.EventText;
            // A fresh GUID is made on every call. Converting the same status change twice gives
            // two different EventIds.
            eventOutput.EventId = Guid.NewGuid().ToString();
            eventOutput.ArrivalTime = inEvent.UtcTime;
            eventOutput.ReceivedTime = DateTime.UtcNow;

            eventOutput.AdditionalDetails = new Dictionary<string, object>();
            eventOutput.AdditionalDetails.Add("CommunicataionStatus", inEvent.CommunicationStatus.ToString());
            eventOutput.AdditionalDetails.Add("Description", inEvent.Description);
            // Only the first message object is read. If the list is empty, FirstOrDefault gives
            // null and the ?? falls back to an empty string. A null Notification or MessageObjects
            // would still throw.
            eventOutput.AdditionalDetails.Add("ClassType", (inEvent.Notification.MessageObjects.FirstOrDefault()?.ClassType) ?? String.Empty);
            eventOutput.AdditionalDetails.Add("Device", (inEvent.Notification.MessageObjects.FirstOrDefault()?.Name) ?? String.Empty);

            return eventOutput;
        }


        /// <summary>
        /// Builds one reader per door, in input order. An empty list gives an empty result.
        /// </summary>
        internal static List<AlrorixReader> GetAlrorixReaderList(this List<Door> inDoors)
        {
            List<AlrorixReader> eventOutput = new List<AlrorixReader>();

            foreach (var door in inDoors)
            {
                eventOutput.Add(GetAlrorixReader(door));
            }

            return eventOutput;
        }


        /// <summary>
        /// The door GUID becomes DeviceUid and the door name becomes Description. The panel and
        /// reader ids stay empty.
        /// </summary>
        internal static AlrorixReader GetAlrorixReader(this Door inDoor)
        {
            return new AlrorixReader()
                   {
                       DeviceUid = inDoor.GUID,
                       Description = inDoor.Name,
                       PanelId = string.Empty,  // $HARDCODED
                       ReaderId = string.Empty  // $HARDCODED
                   };
        }
    }
}
