/*
 * Loads, saves and styles spreadsheet workbooks through NPOI, choosing between the .xlsx and .xls
 * formats by file extension. An uploaded file is copied into an Excels/Temporary folder under the
 * working directory, rewound, parsed by ReadFileStream and then deleted. A workbook is exported by
 * writing it through SaveWorkbook to a GUID-named file in that same folder, reading the bytes back
 * and deleting the file. The remaining methods set a cell's style and value together, or build
 * styles sharing a thin border, a Times New Roman font and a chosen alignment, each call adding a
 * new style and font to the workbook, so styles are best made once and reused across cells.
 */
using ZALTEREL.Internal.Common.Consts;
using Microsoft.AspNetCore.Http;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZALTEREL.Internal.Common.Helpers.ExcelHelpers
{
    public static class ExcelHelper
    {
        public static BaseConst.ExcelStyle GetExcelType(string filePath)
        {
            // Lower-casing lets .XLSX and .Xls match; any other extension, or none, gives Unknown,
            // which ReadFileStream rejects.
            var extension = Path.GetExtension(filePath)?.ToLower();
            if (extension == ".xlsx")
            {
                return BaseConst.ExcelStyle.XLSX;
            }
            else if (extension == ".xls")
            {
                return BaseConst.ExcelStyle.XLS;
            }
            else
            {
                return BaseConst.ExcelStyle.Unknown;
            }
        }
        public static string GetExtension(IWorkbook workbook)
        {
            // Any workbook that is not an XSSFWorkbook is reported as .xls.
            return workbook is XSSFWorkbook ? ".xlsx" : ".xls";
        }

        public static IWorkbook ReadFormFile(IFormFile file)
        {
            var originalName = Path.GetFileName(file.FileName);
            var extension = Path.GetExtension(originalName);
            // The temporary copy is named from the upload with a timestamp, from year down to
            // milliseconds, placed before the extension, so repeated uploads of one file get
            // separate paths.
            var fileName = originalName.TrimEnd(extension.ToCharArray()) + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + extension;

            // Ensure the directory exists
            var directoryPath = Path.Combine(Directory.GetCurrentDirectory(), "Excels/Temporary");
            // Created on demand because opening a file in a missing folder throws.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var filePath = Path.Combine(Directory.GetCurrentDirectory(), "Excels/Temporary", fileName);
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                file.CopyTo(stream);
                // CopyTo leaves the position at the end of the stream, so it is rewound before the
                // parser reads the same stream.
                stream.Position = 0;
                // The format is taken from the upload's extension, not its contents, so a file
                // whose extension does not match its format fails to parse.
                var excelType = GetExcelType(filePath);
                try
                {
                    IWorkbook workbook = ReadFileStream(stream, excelType);
                    return workbook;
                }
                finally
                {
                    File.Delete(filePath);
                }
            }
        }

        public static IWorkbook ReadFilePath(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // An unknown extension throws from ReadFileStream before anything is parsed.
                var excelType = GetExcelType(filePath);
                return ReadFileStream(stream, excelType);
            }
        }

        public static IWorkbook ReadFileStream(FileStream fs, BaseConst.ExcelStyle excelType)
        {
            IWorkbook workbook = null;
            // XLSX builds an XSSFWorkbook and XLS an HSSFWorkbook; Unknown throws
            // InvalidOperationException, and any other enum value returns null.
            switch (excelType)
            {
                case BaseConst.ExcelStyle.XLSX:
                    workbook = new XSSFWorkbook(fs, false);
                    break;
                case BaseConst.ExcelStyle.XLS:
                    workbook = new HSSFWorkbook(fs);
                    break;
                case BaseConst.ExcelStyle.Unknown:
                    throw new InvalidOperationException("Invalid file type");
            }
            return workbook;
        }

        public static bool IsFileClosed(string filePath)
        {
            try
            {
                // Opening with FileShare.None succeeds only while no other handle is open, giving
                // true; an IOException gives false, and because FileNotFoundException is an
                // IOException, a missing file also gives false.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static void SaveWorkbook(IWorkbook workbook, string filePath)
        {
            // Create the directory if it doesn't exist
            var directoryPath = Path.GetDirectoryName(filePath);
            // Creates the target folder when it is missing, otherwise removes any file already at
            // the path before writing.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            else
            {
                // Delete the existing file if it exists
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }

            // Right after the delete nothing is at the path, so IsFileClosed returns false through
            // its missing-file case and the write below runs.
            if (!IsFileClosed(filePath))
            {
                // FileMode.Create makes a new file, or truncates one that already exists.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(fileStream, false);
                }
            }
        }

        public static byte[] DownloadWorkbook(IWorkbook workbook)
        {
            var extension = GetExtension(workbook);
            // A GUID file name keeps concurrent exports from writing to the same temporary file.
            var fileName = $"{Guid.NewGuid()}{extension}";

            // Ensure the directory exists
            var directoryPath = Path.Combine(Directory.GetCurrentDirectory(), "Excels/Temporary");
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var filePath = Path.Combine(Directory.GetCurrentDirectory(), "Excels/Temporary", fileName);
            SaveWorkbook(workbook, filePath);
            // The bytes are read back before the temporary file is deleted, so the caller receives
            // the whole saved workbook and the file does not stay on disk.
            var bytes = File.ReadAllBytes(filePath);
            File.Delete(filePath);
            return bytes;
        }

        public static void CustomCellValueString(ICell cell, string value, ICellStyle cellStyle)
        {
            // The style is applied before the value; the text is stored as a string cell, so
            // numbers passed as text are not treated as numbers by the spreadsheet.
            cell.CellStyle = cellStyle;
            cell.SetCellValue(value);
        }

        public static void CustomCellValueFormula(ICell cell, string value, ICellStyle cellStyle)
        {
            cell.CellStyle = cellStyle;
            // The value is formula text written without a leading equals sign, for example
            // SUM(A1:A3).
            cell.SetCellFormula(value);
        }

        public static void CustomCellValueDateTime(ICell cell, DateTime? value, ICellStyle cellStyle)
        {
            cell.CellStyle = cellStyle;
            // A null date leaves the cell blank but still styled; the value shows as a date only
            // when the style carries a date format such as the one from
            // CustomCellStyleTableContent_Date.
            if (value.HasValue) cell.SetCellValue(value!.Value);
        }

        public static void CustomCellValueNumber(ICell cell, decimal? value, ICellStyle cellStyle)
        {
            cell.CellStyle = cellStyle;
            // Cells hold numbers as doubles, so digits beyond about fifteen significant places can
            // be lost in the conversion; a null leaves the cell blank.
            if (value.HasValue) cell.SetCellValue((double)value!.Value);
        }

        /// <summary>
        /// Thin border on all four edges; every table style below starts from this style and adds
        /// its font, alignment and format.
        /// </summary>
        public static ICellStyle BorderCell(IWorkbook workbook, int? number = default)
        {
            var cellStyle = workbook.CreateCellStyle();

            cellStyle.BorderLeft = cellStyle.BorderRight =
                cellStyle.BorderBottom = cellStyle.BorderTop
                = BorderStyle.Thin;
            return cellStyle;
        }

        /// <summary>
        /// Heading style with no border: bold Times New Roman at the given point size.
        /// </summary>
        public static ICellStyle CustomCellStyleString(IWorkbook workbook, int alignment, int fontSize)
        {
            ICellStyle cellStyle = workbook.CreateCellStyle();
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.IsBold = true;
            // FontHeight is in twentieths of a point, so a fontSize of 14 gives 280.
            font.FontHeight = fontSize * 20;
            cellStyle.SetFont(font);
            // The int is cast to NPOI's HorizontalAlignment without a range check, for example 2
            // gives Center.
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_String(IWorkbook workbook, int alignment, bool isBold = false)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.IsBold = isBold;
            // 220 twentieths of a point is an 11-point font.
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleFormularTableContent_Number(IWorkbook workbook, int alignment, bool isBold = false, short? color = default)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.IsBold = isBold;
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            // The colour is set after SetFont, and the style refers to this same font object, so
            // the change still applies; a null colour falls back to black.
            font.Color = color ?? IndexedColors.Black.Index;
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // #,##0 groups thousands and shows whole numbers, so 1234567.6 displays as 1,234,568
            // while the stored value keeps its fraction.
            cellStyle.DataFormat = dataFormat.GetFormat("#,##0");
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleFormularTableContent_Number_N2(IWorkbook workbook, int alignment, bool isBold = false, short? color = default)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.IsBold = isBold;
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            font.Color = color ?? IndexedColors.Black.Index;
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // Shows two decimals with grouping, so 1234.5 displays as 1,234.50.
            cellStyle.DataFormat = dataFormat.GetFormat("#,##0.00");
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_Date(IWorkbook workbook, int alignment)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // Shows day, month and four-digit year separated by hyphens; any time part of the
            // value is hidden, not removed.
            cellStyle.DataFormat = dataFormat.GetFormat("dd-MM-yyyy");
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_Time(IWorkbook workbook, int alignment)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // Shows only the time of day on a 24-hour clock; the date part stays in the stored
            // value.
            cellStyle.DataFormat = dataFormat.GetFormat("HH:mm:ss");
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_Datetime(IWorkbook workbook, int alignment)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            cellStyle.SetFont(font);
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // Shows the date and the 24-hour time to the minute; seconds are hidden on display.
            cellStyle.DataFormat = dataFormat.GetFormat("dd-MM-yyyy HH:mm");
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }

        /// <summary>
        /// No data format is set, so numbers use the General format and show as many digits as fit.
        /// </summary>
        public static ICellStyle CustomCellStyleTableContent_Number(IWorkbook workbook, int alignment, bool isBold = false, short? color = default)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            font.IsBold = isBold;
            font.Color = color ?? IndexedColors.Black.Index;
            cellStyle.SetFont(font);
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_Number_N0(IWorkbook workbook, int alignment, bool isBold = false, short? color = default)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            font.IsBold = isBold;
            font.Color = color ?? IndexedColors.Black.Index;
            cellStyle.SetFont(font);
            IDataFormat dataFormat = workbook.CreateDataFormat();
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            // Same display as the bordered #,##0 style above; the two differ only in the order
            // their properties are set.
            cellStyle.DataFormat = dataFormat.GetFormat("#,##0");
            return cellStyle;
        }

        public static ICellStyle CustomCellStyleTableContent_Number_N2(IWorkbook workbook, int alignment, bool isBold = false, short? color = default)
        {
            ICellStyle cellStyle = BorderCell(workbook);
            IFont font = workbook.CreateFont();
            font.FontName = "Times New Roman";
            font.FontHeight = 220;
            font.IsBold = isBold;
            font.Color = color ?? IndexedColors.Black.Index;
            cellStyle.SetFont(font);
            IDataFormat dataFormat = workbook.CreateDataFormat();
            // Same #,##0.00 display as CustomCellStyleFormularTableContent_Number_N2.
            cellStyle.DataFormat = dataFormat.GetFormat("#,##0.00");
            cellStyle.Alignment = (HorizontalAlignment)Enum.ToObject(typeof(HorizontalAlignment), alignment);
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            return cellStyle;
        }
    }
}
