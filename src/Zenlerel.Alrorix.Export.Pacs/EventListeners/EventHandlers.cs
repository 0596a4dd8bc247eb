/*
 * Delegate signatures for callbacks that receive one access or hardware event at a time.
 */
using Zenlerel.Alrorix.Common.Models.Database;

namespace Zenlerel.Alrorix.Export.Pacs.EventListeners
{
    public delegate void AccessEventHandler(AlrorixAccessEvent accessEvent);

    public delegate void HardwareEventHandler(AlrorixHardwareEvent hardwareEvent);
}
