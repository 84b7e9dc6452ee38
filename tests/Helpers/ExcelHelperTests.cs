/*
 * Tests of reading uploaded and stored workbooks, downloading them as bytes, and the cell helpers.
 */
using Microsoft.AspNetCore.Http;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ZALTEREL.Internal.Common.Helpers.ExcelHelpers;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

public class ExcelHelperTests
{
    /// <summary>
    /// Writes the text into cell A1 of a new sheet and returns the bytes that DownloadWorkbook
    /// produces. The other methods read those bytes back as a file.
    /// </summary>
    private static byte[] Bytes(IWorkbook workbook, string text)
    {
        workbook.CreateSheet("s").CreateRow(0).CreateCell(0).SetCellValue(text);
        return ExcelHelper.DownloadWorkbook(workbook);
    }

    private static string FirstCell(IWorkbook workbook) => workbook.GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue;

    [Fact]
    public void UploadsOfBothFormatsReadIntoWorkbooks()
    {
        // The workbooks are one XSSF workbook named .xlsx and one HSSF workbook named with an
        // upper-case .XLS. A successful read of the second shows that the extension is accepted in
        // either case.
        foreach (var (workbook, name) in new (IWorkbook, string)[] { (new XSSFWorkbook(), "a.xlsx"), (new HSSFWorkbook(), "b.XLS") })
        {
            var bytes = Bytes(workbook, name);
            // FormFile wraps the bytes under the file name, which carries the extension the reader
            // depends on.
            var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name);

            var read = ExcelHelper.ReadFormFile(file);

            // The workbook read back must have the same type as the one written: XSSF for .xlsx
            // and HSSF for .xls.
            Assert.IsType(workbook.GetType(), read);
            Assert.Equal(name, FirstCell(read));
        }
    }

    [Fact]
    public void AFilePathReadsAndAnotherExtensionIsRefused()
    {
        // Each run gets a fresh temporary directory, so the files it writes cannot collide with
        // earlier runs.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "book.xlsx");
        File.WriteAllBytes(path, Bytes(new XSSFWorkbook(), "from disk"));
        var csv = Path.Combine(dir, "book.csv");
        File.WriteAllText(csv, "a,b");

        Assert.Equal("from disk", FirstCell(ExcelHelper.ReadFilePath(path)));
        // A path with an extension other than an Excel one is refused with
        // InvalidOperationException, whatever the file holds.
        Assert.Throws<InvalidOperationException>(() => ExcelHelper.ReadFilePath(csv));
        var upload = new FormFile(new MemoryStream(new byte[] { 1 }), 0, 1, "file", "book.txt");
        // An upload named .txt is refused the same way; its single byte never has to parse.
        Assert.Throws<InvalidOperationException>(() => ExcelHelper.ReadFormFile(upload));
    }

    [Fact]
    public void CellHelpersSetValuesAndFormats()
    {
        var workbook = new XSSFWorkbook();
        var row = workbook.CreateSheet("s").CreateRow(0);
        // The date has no time part, so DateCellValue can be compared for exact equality after the
        // round trip.
        var date = new DateTime(2026, 12, 18);

        // "007" must stay a string cell; if it were stored as a number, the leading zeros would be
        // lost.
        ExcelHelper.CustomCellValueString(row.CreateCell(0), "007", ExcelHelper.CustomCellStyleString(workbook, 2, 14));
        ExcelHelper.CustomCellValueNumber(row.CreateCell(1), 1234.5m, ExcelHelper.CustomCellStyleTableContent_Number_N2(workbook, 3, true));
        ExcelHelper.CustomCellValueDateTime(row.CreateCell(2), date, ExcelHelper.CustomCellStyleTableContent_Date(workbook, 1));
        ExcelHelper.CustomCellValueFormula(row.CreateCell(3), "B1*2", ExcelHelper.CustomCellStyleFormularTableContent_Number(workbook, 3, color: IndexedColors.Red.Index));
        // A null number leaves the cell blank: 646 expects CellType.Blank even though a style is
        // applied.
        ExcelHelper.CustomCellValueNumber(row.CreateCell(4), null, ExcelHelper.CustomCellStyleTableContent_String(workbook, 1));

        // The workbook is saved to bytes and reopened, so the assertions check what a downloaded
        // file holds rather than the objects in memory.
        var read = new XSSFWorkbook(new MemoryStream(ExcelHelper.DownloadWorkbook(workbook))).GetSheetAt(0).GetRow(0);
        Assert.Equal(CellType.String, read.GetCell(0).CellType);
        Assert.Equal(HorizontalAlignment.Center, read.GetCell(0).CellStyle.Alignment);
        // FontHeight is measured in twentieths of a point, so 280 matches the size 14 passed to
        // CustomCellStyleString.
        Assert.Equal(280, read.GetCell(0).CellStyle.GetFont(read.Sheet.Workbook).FontHeight);
        Assert.Equal(1234.5, read.GetCell(1).NumericCellValue);
        Assert.Equal("#,##0.00", read.GetCell(1).CellStyle.GetDataFormatString());
        Assert.Equal(BorderStyle.Thin, read.GetCell(1).CellStyle.BorderTop);
        Assert.Equal(date, read.GetCell(2).DateCellValue);
        Assert.Equal("dd-MM-yyyy", read.GetCell(2).CellStyle.GetDataFormatString());
        Assert.Equal("B1*2", read.GetCell(3).CellFormula);
        // The color argument reaches the font of the formula cell's style.
        Assert.Equal(IndexedColors.Red.Index, read.GetCell(3).CellStyle.GetFont(read.Sheet.Workbook).Color);
        Assert.Equal(CellType.Blank, read.GetCell(4).CellType);
    }
}
