/*
 * Scanner calibration report layouts that CreateReport switches on: per-module workbooks,
 * per-module sheets, or one sheet.
 */
using System.ComponentModel;

namespace Ixbelio.Daq
{
    public enum ScannerReportBy
    {
        [Description("Every module in its own workbook")]
        ModuleBook,

        [Description("Every module in a separate worksheet within a single workbook")]
        ModuleSheet,

        [Description("Entire scanner in a single worksheet")]
        ScannerSheet,
    }
}
