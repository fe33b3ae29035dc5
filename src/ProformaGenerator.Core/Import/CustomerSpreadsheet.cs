/*
 * Builds a preview of a customer import from a spreadsheet, and writes customer templates and
 * exports with the same columns. Preview reads all rows, treats the first as the header and checks
 * the required columns. It then turns each later row into a preview row marked Error, New or
 * Update, matching existing customers by GST number first and by name second. Nothing is saved
 * here: each valid row carries a built Customer for a later step to apply. ExportAll writes values
 * in Headers order, so its output can be fed back into Preview.
 */
namespace ProformaGenerator.Core.Import;

using ProformaGenerator.Core.Models;

/// <summary>
/// Template export and preview import for the Customers register.
/// </summary>
public static class CustomerSpreadsheet
{
    /// <summary>Canonical customer columns.</summary>
    public static readonly string[] Headers =
    [
        "Name", "Line1", "Line2", "City", "State", "PostalCode", "Country",
        "Phone", "Email", "GstNumber", "PanNumber",
    ];

    /// <summary>Reads a customer spreadsheet and produces an import preview.</summary>
    /// <param name="path">Path to the .xlsx or .csv file.</param>
    /// <param name="existingCustomers">Current customers, used to mark new versus existing.</param>
    /// <returns>The preview, including file-level errors when columns are missing.</returns>
    public static SpreadsheetImportPreview Preview(string path, IReadOnlyList<Customer>? existingCustomers)
    {
        // Only a blank path throws; every later failure, including read errors, is caught below
        // and returned as a file-level error.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A null register is treated as empty, so every valid row comes out as New.
        existingCustomers ??= [];

        try
        {
            var rows = SpreadsheetIO.ReadRows(path);
            // A file with no rows at all, not even a header, is reported as empty; a header with
            // no data rows yields an empty batch with no errors.
            if (rows.Count == 0)
            {
                return new SpreadsheetImportPreview("Customers", path, [], ["The file is empty."]);
            }

            var map = SpreadsheetIO.BuildHeaderMap(rows[0]);
            // Only these five columns must be present up front; lookups use lowercase keys such as
            // "postalcode".
            if (!SpreadsheetIO.HasColumns(map, ["name", "line1", "city", "state", "postalcode"]))
            {
                return new SpreadsheetImportPreview(
                    "Customers", path, [], ["Required columns: Name, Line1, City, State, PostalCode."]);
            }

            // Index of existing customers by trimmed GST number, ignoring case and skipping
            // blanks; when two share a number, First keeps the earliest in list order.
            var byGst = existingCustomers
                .Where(customer => !string.IsNullOrWhiteSpace(customer.GstNumber))
                .GroupBy(customer => customer.GstNumber!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
            // Fallback index by trimmed name, with the same first-wins rule for duplicates.
            var byName = existingCustomers
                .GroupBy(customer => customer.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Keys already claimed by earlier valid rows in this file, prefixed "gst:" or "name:"
            // so a GST number can never collide with a name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var batch = new List<ImportPreviewRow>();

            for (var index = 1; index < rows.Count; index++)
            {
                // Converts the zero-based list index to the sheet's one-based row number, counting
                // the header as row 1: index 1 gives row 2.
                var row = index + 1;
                var cells = rows[index];
                var name = SpreadsheetIO.Get(cells, map, "name");
                var line1 = SpreadsheetIO.Get(cells, map, "line1");
                var city = SpreadsheetIO.Get(cells, map, "city");
                var state = SpreadsheetIO.Get(cells, map, "state");
                var postalCode = SpreadsheetIO.Get(cells, map, "postalcode");
                var gst = SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "gstnumber"));
                // Built before validation so error rows still show where the customer is; a blank
                // city or state just leaves that side of the comma empty.
                var location = city + ", " + state;

                if (string.IsNullOrWhiteSpace(name)
                    || string.IsNullOrWhiteSpace(line1)
                    || string.IsNullOrWhiteSpace(city)
                    || string.IsNullOrWhiteSpace(state)
                    || string.IsNullOrWhiteSpace(postalCode))
                {
                    // Rows missing a required field are reported and skipped before deduplication,
                    // so they never claim a key; a blank name is shown as "(row 7)" for sheet row
                    // 7.
                    batch.Add(new ImportPreviewRow(
                        row,
                        string.IsNullOrWhiteSpace(name) ? $"(row {row})" : name,
                        location,
                        ImportRowStatus.Error,
                        "Name, Line1, City, State, and PostalCode are required."));
                    continue;
                }

                // The GST number identifies a customer within the file when present, otherwise the
                // name does, so two rows with the same name but different GST numbers are both
                // kept.
                var dedupeKey = !string.IsNullOrWhiteSpace(gst) ? "gst:" + gst : "name:" + name;
                if (!seen.Add(dedupeKey))
                {
                    batch.Add(new ImportPreviewRow(
                        row, name, location, ImportRowStatus.Error, "Duplicate customer in this file."));
                    continue;
                }

                Customer? matched = null;
                // A GST match takes precedence; a GST number absent from the register still falls
                // back to a name match.
                if (!string.IsNullOrWhiteSpace(gst) && byGst.TryGetValue(gst, out var byGstMatch))
                {
                    matched = byGstMatch;
                }
                else if (byName.TryGetValue(name.Trim(), out var byNameMatch))
                {
                    matched = byNameMatch;
                }

                var country = SpreadsheetIO.Get(cells, map, "country");
                // An update keeps the matched Id, shipping address and tax-exempt flag, which the
                // sheet has no columns for, and replaces the rest; a new customer gets a fresh
                // Guid and is not tax exempt. A blank Country becomes "India".
                var customer = new Customer(
                    matched?.Id ?? Guid.NewGuid(),
                    name.Trim(),
                    new Address(
                        line1.Trim(),
                        SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "line2")),
                        city.Trim(),
                        state.Trim(),
                        postalCode.Trim(),
                        string.IsNullOrWhiteSpace(country) ? "India" : country.Trim()),
                    matched?.ShippingAddress,
                    gst,
                    SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "pannumber")),
                    SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "phone")),
                    SpreadsheetIO.NullIfEmpty(SpreadsheetIO.Get(cells, map, "email")),
                    matched?.IsTaxExempt ?? false);

                batch.Add(new ImportPreviewRow(
                    row,
                    customer.Name,
                    customer.BillingAddress.City + ", " + customer.BillingAddress.State,
                    matched is null ? ImportRowStatus.New : ImportRowStatus.Update,
                    matched is null ? "New customer" : "Matches existing customer — will update",
                    customer));
            }

            return new SpreadsheetImportPreview("Customers", path, batch, []);
        }
        catch (Exception exception)
        {
            // Any exception discards the rows built so far and reports only its message.
            return new SpreadsheetImportPreview("Customers", path, [], [exception.Message]);
        }
    }

    /// <summary>Writes an empty customer template with the canonical headers.</summary>
    public static void ExportTemplate(string path)
    {
        // Writes only the header row, on a sheet named "Customers".
        SpreadsheetIO.WriteExcel(path, "Customers", Headers, []);
    }

    /// <summary>Exports the customer register to a spreadsheet.</summary>
    public static void ExportAll(string path, IEnumerable<Customer> customers)
    {
        // Values follow the Headers order one for one; Id, shipping address and the tax-exempt
        // flag are not exported.
        var rows = customers.Select(customer => (IReadOnlyList<object?>)
        [
            customer.Name,
            customer.BillingAddress.Line1,
            customer.BillingAddress.Line2,
            customer.BillingAddress.City,
            customer.BillingAddress.State,
            customer.BillingAddress.PostalCode,
            customer.BillingAddress.Country,
            customer.PhoneNumber,
            customer.Email,
            customer.GstNumber,
            customer.PanNumber,
        ]);

        SpreadsheetIO.WriteExcel(path, "Customers", Headers, rows);
    }
}
