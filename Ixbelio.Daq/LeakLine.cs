/*
 * Three leak line values: purge, calibration and reference.
 */
namespace Ixbelio.Daq
{
    public enum LeakLine
    {
        Purge,
        Calibration,
        Reference,
    }
}
