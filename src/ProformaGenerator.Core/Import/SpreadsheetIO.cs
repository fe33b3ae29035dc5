/*
 * Reads spreadsheet rows as string cells and writes tabular exports, choosing CSV or Excel
 * handling by file extension. Callers read rows, build a header map from the first row with
 * BuildHeaderMap, check required columns with HasColumns, and fetch each cell by header name with
 * Get. Header names are normalized the same way in all three, so spacing, underscores and case do
 * not matter. Excel input comes from the first worksheet through ClosedXML, and CSV input goes
 * through a small quote-aware parser.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace ProformaGenerator.Core.Import;

/// <summary>
/// Reads and writes the rows of .xlsx and .csv spreadsheets for the import and export screens.
/// </summary>
public static class SpreadsheetIO
{
    public static IReadOnlyList<IReadOnlyList<string?>> ReadRows(string path)
    {
        // The extension is compared lowercased, so ".CSV" also takes the CSV path. The CSV file is
        // read as a whole text with File.ReadAllText.
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".csv")
        {
            return ParseCsv(File.ReadAllText(path));
        }

        if (extension is not (".xlsx" or ".xlsm"))
        {
            throw new NotSupportedException("Choose an .xlsx, .xlsm or .csv file.");
        }

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        var rows = new List<IReadOnlyList<string?>>();
        // RangeUsed is null for a sheet with no content, which gives an empty row list.
        var used = sheet.RangeUsed();
        if (used is null)
        {
            return rows;
        }

        // Rows start at row 1 even if the used range begins lower, and each row is padded to the
        // last used column. Excel rows therefore all have the same width, with blank strings for
        // empty cells.
        var lastColumn = used.LastColumn().ColumnNumber();
        foreach (var row in sheet.Rows(1, used.LastRow().RowNumber()))
        {
            rows.Add(Enumerable.Range(1, lastColumn)
                .Select(column => CellText(row.Cell(column).Value))
                .ToList());
        }

        return rows;
    }

    public static IReadOnlyDictionary<string, int> BuildHeaderMap(IReadOnlyList<string?> headerRow)
    {
        // For headers that normalize alike, such as "Item Code" and "item_code", the first column
        // wins because TryAdd ignores later duplicates. Blank headers are skipped.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headerRow.Count; index++)
        {
            var key = NormalizeHeader(headerRow[index]);
            if (key.Length > 0)
            {
                map.TryAdd(key, index);
            }
        }

        return map;
    }

    public static bool HasColumns(IReadOnlyDictionary<string, int> map, IEnumerable<string> keys)
        => keys.All(key => map.ContainsKey(NormalizeHeader(key)));

    /// <summary>
    /// Returns an empty string, never null, when the column is missing or the row is shorter than
    /// the header. Found values are trimmed.
    /// </summary>
    public static string Get(IReadOnlyList<string?> cells, IReadOnlyDictionary<string, int> map, string key)
        => map.TryGetValue(NormalizeHeader(key), out var index) && index < cells.Count
            ? cells[index]?.Trim() ?? string.Empty
            : string.Empty;

    public static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Uses NumberStyles.Number with the invariant culture. That accepts a sign, a '.' decimal
    /// point and ',' thousands separators, as in "-1,234.50", but not currency symbols.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Headers go in row 1 and data rows from row 2, both 1-based in columns. A row may be shorter
    /// than the headers and then leaves later cells empty.
    /// </summary>
    public static void WriteExcel(
        string path,
        string sheetName,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<object?>> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        for (var column = 0; column < headers.Count; column++)
        {
            sheet.Cell(1, column + 1).Value = headers[column];
        }

        var rowNumber = 2;
        foreach (var row in rows)
        {
            for (var column = 0; column < row.Count; column++)
            {
                sheet.Cell(rowNumber, column + 1).Value = XLCellValue.FromObject(row[column], CultureInfo.InvariantCulture);
            }

            rowNumber++;
        }

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Removes spaces and underscores and lowercases, so "Item Code", "item_code" and "ITEMCODE"
    /// all give "itemcode". Null gives an empty key.
    /// </summary>
    private static string NormalizeHeader(string? header)
        => (header ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Numbers are printed with the invariant culture so that TryParseDecimal can read them back,
    /// whatever the machine's locale.
    /// </summary>
    private static string CellText(XLCellValue value)
        => value.IsNumber
            ? value.GetNumber().ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A single-pass state machine. Inside quotes, commas and newlines belong to the cell and a
    /// doubled quote gives one literal quote. Outside quotes, a comma ends a cell and '\n' ends a
    /// row.
    /// </summary>
    private static List<IReadOnlyList<string?>> ParseCsv(string text)
    {
        var rows = new List<IReadOnlyList<string?>>();
        var cells = new List<string?>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                if (character == '"' && index + 1 < text.Length && text[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else if (character == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(character);
                }
            }
            else if (character == '"')
            {
                // A quote in the middle of an unquoted cell also switches quoting on, so ab"c,d"e
                // becomes the single cell abc,de.
                quoted = true;
            }
            else if (character == ',')
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else if (character == '\n')
            {
                // Only the last cell of a line loses a trailing '\r', which handles CRLF line
                // endings.
                cells.Add(cell.ToString().TrimEnd('\r'));
                cell.Clear();
                // Rows whose cells are all blank are dropped, so empty lines never reach the
                // caller.
                if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
                {
                    rows.Add(cells);
                }

                cells = [];
            }
            else
            {
                cell.Append(character);
            }
        }

        // The final line is kept even without a trailing newline.
        cells.Add(cell.ToString().TrimEnd('\r'));
        if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
        {
            rows.Add(cells);
        }

        return rows;
    }
}
