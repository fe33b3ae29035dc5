/*
 * Builds a preview of a product import from a spreadsheet, and writes product templates and
 * exports. Preview reads the header, checks five required columns, and turns each data row into an
 * Error, New or Update preview row, matching existing products by ItemCode only. Each row passes
 * three checks in order: required fields with a non-negative Rate, an ItemCode unique within the
 * file, then GST resolution through TryResolveGst. TryResolveGst derives the CGST, SGST and IGST
 * split from whichever percentage columns are filled. Valid rows carry a built Product; nothing is
 * saved here.
 */
namespace ProformaGenerator.Core.Import;

using ProformaGenerator.Core.Models;

/// <summary>
/// Template export and preview import for the Products register.
/// </summary>
public static class ProductSpreadsheet
{
    /// <summary>Canonical product columns.</summary>
    public static readonly string[] Headers =
    [
        "ItemCode", "Name", "Description", "HsnCode", "Unit", "Rate",
        "GstPercent", "CgstPercent", "SgstPercent", "IgstPercent", "Category", "Barcode",
    ];

    /// <summary>Reads a product spreadsheet and produces an import preview.</summary>
    /// <param name="path">Path to the .xlsx or .csv file.</param>
    /// <param name="existingProducts">Current products, used to mark new versus existing.</param>
    /// <returns>The preview, including file-level errors when columns are missing.</returns>
    public static SpreadsheetImportPreview Preview(string path, IReadOnlyList<Product>? existingProducts)
    {
        // Only a blank path throws; read failures and other exceptions below become a file-level
        // error.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A null register is treated as empty, so every valid row is marked New.
        existingProducts ??= [];

        try
        {
            var rows = SpreadsheetIO.ReadRows(path);
            if (rows.Count == 0)
            {
                // Only a file with no rows, not even a header, reaches this message.
                return new SpreadsheetImportPreview("Products", path, [], ["The file is empty."]);
            }

            var map = SpreadsheetIO.BuildHeaderMap(rows[0]);
            if (!SpreadsheetIO.HasColumns(map, ["itemcode", "name", "hsncode", "unit", "rate"]))
            {
                return new SpreadsheetImportPreview(
                    "Products", path, [], ["Required columns: ItemCode, Name, HsnCode, Unit, Rate."]);
            }

            // Register keyed by trimmed ItemCode ignoring case; on duplicate codes the first
            // product in list order wins.
            var byCode = existingProducts
                .GroupBy(product => product.ItemCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // ItemCodes claimed by earlier valid rows, compared trimmed and case-insensitively, so
            // "ab-1" and " AB-1" count as the same code.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var batch = new List<ImportPreviewRow>();

            for (var index = 1; index < rows.Count; index++)
            {
                // One-based sheet row number with the header as row 1, so the first data row is
                // row 2.
                var row = index + 1;
                var cells = rows[index];
                var itemCode = SpreadsheetIO.Get(cells, map, "itemcode");
                var name = SpreadsheetIO.Get(cells, map, "name");
                var hsnCode = SpreadsheetIO.Get(cells, map, "hsncode");
                var unit = SpreadsheetIO.Get(cells, map, "unit");
                var rateText = SpreadsheetIO.Get(cells, map, "rate");

                // A row failing any of these, including an unparsable or negative Rate, is
                // reported without claiming its ItemCode; a blank code is shown as "(row 5)" for
                // sheet row 5.
                if (string.IsNullOrWhiteSpace(itemCode)
                    || string.IsNullOrWhiteSpace(name)
                    || string.IsNullOrWhiteSpace(hsnCode)
                    || string.IsNullOrWhiteSpace(unit)
                    || !SpreadsheetIO.TryParseDecimal(rateText, out var rate)
                    || rate < 0m)
                {
                    batch.Add(new ImportPreviewRow(
                        row,
                        string.IsNullOrWhiteSpace(itemCode) ? $"(row {row})" : itemCode,
                        name,
                        ImportRowStatus.Error,
                        "ItemCode, Name, HsnCode, Unit, and a non-negative Rate are required."));
                    continue;
                }

                // Runs only for rows that passed validation, so an invalid earlier row never makes
                // a later valid one a duplicate.
                if (!seen.Add(itemCode.Trim()))
                {
                    batch.Add(new ImportPreviewRow(
                        row, itemCode, name, ImportRowStatus.Error, "Duplicate ItemCode in this file."));
                    continue;
                }

                // GST is checked only after the duplicate check, so a duplicate row with bad GST
                // values reports the duplicate error.
                if (!TryResolveGst(cells, map, out var cgst, out var sgst, out var igst, out var gstError))
                {
                    batch.Add(new ImportPreviewRow(row, itemCode, name, ImportRowStatus.Error, gstError));
                    continue;
                }

                // matched stays null when the code is new, which marks the row New.
                byCode.TryGetValue(itemCode.Trim(), out var matched);
                var description = SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "description"));
                // Description falls back to the name, and PhotoPath is kept from the matched
                // product because the sheet has no photo column.
                var product = new Product(
                    itemCode.Trim(),
                    name.Trim(),
                    description ?? name.Trim(),
                    hsnCode.Trim(),
                    unit.Trim(),
                    rate,
                    cgst,
                    sgst,
                    igst,
                    SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "category")),
                    SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "barcode")),
                    matched?.PhotoPath);

                batch.Add(new ImportPreviewRow(
                    row,
                    product.ItemCode,
                    $"{product.Name} · {product.Rate:N2} · GST {product.TotalGstPercent:N0}%",
                    matched is null ? ImportRowStatus.New : ImportRowStatus.Update,
                    matched is null ? "New product" : "ItemCode exists — will update",
                    product));
            }

            return new SpreadsheetImportPreview("Products", path, batch, []);
        }
        catch (Exception exception)
        {
            // Any exception discards the rows built so far and reports only its message.
            return new SpreadsheetImportPreview("Products", path, [], [exception.Message]);
        }
    }

    /// <summary>Writes an empty product template with the canonical headers.</summary>
    public static void ExportTemplate(string path)
    {
        // Writes only the header row, on a sheet named "Products".
        SpreadsheetIO.WriteExcel(path, "Products", Headers, []);
    }

    /// <summary>Exports the product register to a spreadsheet.</summary>
    public static void ExportAll(string path, IEnumerable<Product> products)
    {
        // GstPercent is written from TotalGstPercent alongside the three split columns; on
        // re-import the split columns win, so this total is then ignored.
        var rows = products.Select(product => (IReadOnlyList<object?>)
        [
            product.ItemCode,
            product.Name,
            product.Description,
            product.HsnCode,
            product.Unit,
            product.Rate,
            product.TotalGstPercent,
            product.CgstPercent,
            product.SgstPercent,
            product.IgstPercent,
            product.Category,
            product.Barcode,
        ]);

        SpreadsheetIO.WriteExcel(path, "Products", Headers, rows);
    }

    /// <summary>
    /// Resolves the three GST percentages for one row. Split columns take precedence over
    /// GstPercent, and a row with none of the four parsed falls back to 9, 9 and 18. It returns
    /// false only for a negative value, with message set for the preview row.
    /// </summary>
    private static bool TryResolveGst(
        IReadOnlyList<string?> cells,
        IReadOnlyDictionary<string, int> map,
        out decimal cgst,
        out decimal sgst,
        out decimal igst,
        out string message)
    {
        cgst = 0m;
        sgst = 0m;
        igst = 0m;
        message = string.Empty;

        // Each flag records whether that cell parsed, and the flags, not the values, choose the
        // branch below.
        var hasCgst = SpreadsheetIO.TryParseDecimal(SpreadsheetIO.Get(cells, map, "cgstpercent"), out cgst);
        var hasSgst = SpreadsheetIO.TryParseDecimal(SpreadsheetIO.Get(cells, map, "sgstpercent"), out sgst);
        var hasIgst = SpreadsheetIO.TryParseDecimal(SpreadsheetIO.Get(cells, map, "igstpercent"), out igst);
        var hasTotal = SpreadsheetIO.TryParseDecimal(SpreadsheetIO.Get(cells, map, "gstpercent"), out var totalGst);

        if (hasCgst || hasSgst || hasIgst)
        {
            if (cgst < 0m || sgst < 0m || igst < 0m)
            {
                message = "GST split percentages cannot be negative.";
                return false;
            }

            // Without IGST it becomes the sum of the two halves: CGST 6 and SGST 6 give IGST 12.
            if (!hasIgst)
            {
                igst = cgst + sgst;
            }

            // When only IGST is given it is halved and rounded to two places with decimal.Round's
            // default to-even rule: 18 gives 9 and 9, and 0.25 gives 0.12 and 0.12.
            if (!hasCgst && !hasSgst && hasIgst)
            {
                cgst = decimal.Round(igst / 2m, 2);
                sgst = decimal.Round(igst / 2m, 2);
            }

            return true;
        }

        // Reached only when no split column parsed: GstPercent 18 gives CGST 9, SGST 9 and IGST
        // 18.
        if (hasTotal)
        {
            if (totalGst < 0m)
            {
                message = "GstPercent cannot be negative.";
                return false;
            }

            cgst = decimal.Round(totalGst / 2m, 2);
            sgst = decimal.Round(totalGst / 2m, 2);
            igst = totalGst;
            return true;
        }

        // No GST column parsed, so the row gets an 18% total split 9 and 9.
        cgst = 9m;
        sgst = 9m;
        igst = 18m;
        return true;
    }
}
