// Stand-in for Aspose.Cells (paid, not served): the few members the indexer calls, on ClosedXML. The licence always refuses.
using ClosedXML.Excel;

namespace Aspose.Cells;

public class License
{
    public void SetLicense(string licenseName) =>
        throw new InvalidOperationException($"Aspose.Cells licence '{licenseName}' refused: this stand-in has no licence key and accepts none.");
}

public class Workbook : IDisposable
{
    private readonly XLWorkbook _workbook;

    public Workbook(Stream stream) => _workbook = new XLWorkbook(stream);

    public IEnumerable<Worksheet> Worksheets => _workbook.Worksheets.Select(ws => new Worksheet(ws));

    public void Dispose() => _workbook.Dispose();
}

public class Worksheet
{
    internal Worksheet(IXLWorksheet sheet) => Cells = new Cells(sheet);

    public Cells Cells { get; }
}

public class Cells
{
    private readonly IXLWorksheet _sheet;

    internal Cells(IXLWorksheet sheet) => _sheet = sheet;

    /// <summary>
    /// The zero-based index of the last column that holds a value, -1 on an empty sheet.
    /// </summary>
    public int MaxDataColumn => (_sheet.LastColumnUsed()?.ColumnNumber() ?? 0) - 1;

    public IEnumerable<Row> Rows => _sheet.RowsUsed().Select(r => new Row(r));
}

public class Row
{
    private readonly IXLRow _row;

    internal Row(IXLRow row) => _row = row;

    public Cell GetCellOrNull(int column)
    {
        var cell = _row.Cell(column + 1);
        return cell.IsEmpty() ? null : new Cell(cell.GetFormattedString());
    }
}

public class Cell
{
    internal Cell(string value) => StringValue = value;

    public string StringValue { get; }
}
