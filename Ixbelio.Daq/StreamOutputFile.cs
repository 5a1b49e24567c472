/*
 * Output file choice for streamed data: none, CSV or Excel xlsx.
 */
using System.ComponentModel;

namespace Ixbelio.Daq
{
    public enum StreamOutputFile
    {
        [Description("None")]
        None,
        [Description("Comma separated value file (.csv)")]
        Csv,
        [Description("Excel file (.xlsx)")]
        Xlsx,
    }
}
