/*
 * Six leak direction values, from Leak through TrappedPressure.
 */
namespace Ixbelio.Daq
{
    public enum LeakDir
    {
        Leak,
        Channel,
        Calibration,
        Purge,
        Reference,
        TrappedPressure,
    }
}
