/*
 * Leak test lines, including separate calibration A and B lines, each with a readable Description.
 */
using System.ComponentModel;

namespace Ixbelio.Daq
{
    public enum LeakTestLine
    {
        [Description("Purge Line")]
        Purge,
        [Description("Calibration Line")]
        Cal,
        [Description("Calibration A Line")]
        CalA,
        [Description("Calibration B Line")]
        CalB,
        [Description("Reference Line")]
        Reference
    }
}
