/*
 * Seven device states, from no search through searching, activation and error.
 */
namespace Ixbelio.Daq
{
    public enum DeviceStatus
    {
        NoSearch,
        Searching,
        Found,
        Missing,
        Activating,
        Active,
        Error
    }
}
