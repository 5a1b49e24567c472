using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Ixbelio.Daq
{
    /// <summary>
    /// What the xlsx reports share: file names from their templates, and cell styles.
    /// </summary>
    public static class CalReport
    {
        /// <summary>
        /// Removes the characters a file name cannot hold
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            // Invalid characters are dropped, not replaced: "a:b" becomes "ab". The result may be
            // empty, and a null name throws.
            return new string(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        }

        /// <summary>
        /// Copies the template (shipped in the program's Templates folder) to the file, replacing it
        /// </summary>
        public static void CreateFileFromTemplate(string template, string fileName)
        {
            // The template is looked up under the program's base directory, not the working
            // directory. An existing file of the same name is overwritten.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", template), fileName, true);
        }

        public static void SetTitleStyle(ExcelRange range)
        {
            range.Style.Font.Bold = true;
            range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            range.Style.Border.BorderAround(ExcelBorderStyle.Thin);
        }

        /// <summary>
        /// A title over several columns: centred across them, framed thin (inner) or medium
        /// </summary>
        public static void SetMultiTitleCellStyle(ExcelRange range, bool inner = false)
        {
            // CenterContinuous centres the text across the selected cells without merging them.
            SetMultiCellStyle(range, true, ExcelHorizontalAlignment.CenterContinuous);
            range.Style.Border.BorderAround(inner ? ExcelBorderStyle.Thin : ExcelBorderStyle.Medium);
        }

        /// <summary>
        /// A number: four decimals, centred, on red when failed
        /// </summary>
        public static void SetNumberCellStyle(ExcelRange range, bool fail = false)
        {
            // Four decimals: 0.12345 shows as 0.1235.
            range.Style.Numberformat.Format = "0.0000";
            range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            if (fail)
            {
                // The solid pattern is needed for the background colour to show.
                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
            }
        }

        public static void SetMultiCellStyle(ExcelRange range, bool bold, ExcelHorizontalAlignment alignment)
        {
            range.Style.Font.Bold = bold;
            range.Style.HorizontalAlignment = alignment;
        }
    }
}
