/*
 * DAQ calibration report layouts that CreateReport switches on, each carrying a readable
 * Description.
 */
using System.ComponentModel;

namespace Ixbelio.Daq
{
    public enum DaqReportBy
    {
        [Description("Every sensor in its own workbook")]
        SensorBook,

        [Description("Every sensor in a separate worksheet within a single workbook")]
        SensorSheet,

        [Description("Entire DAQ in a single worksheet")]
        DaqSheet,
    }
}
