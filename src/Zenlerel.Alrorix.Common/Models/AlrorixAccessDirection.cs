/*
 * Direction of an access event: entering, leaving, or not known.
 */
namespace Zenlerel.Alrorix.Common.Models
{
    public enum AlrorixAccessDirection
    {
        Entry,
        Exit,
        Unknown
    }
}
