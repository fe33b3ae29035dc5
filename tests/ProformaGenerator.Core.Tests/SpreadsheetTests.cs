/*
 * Tests of the customer and product spreadsheet import previews and of register export. Each test
 * writes CSV or XLSX files into a temporary folder for that instance. A preview matches each row
 * against existing records and marks it New, Update or Error. File-level problems are reported in
 * FileErrors instead.
 */
using ProformaGenerator.Core.Import;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Tests;

public sealed class SpreadsheetTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pg-sheets-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void CustomerCsvPreviewMarksNewUpdateAndErrorRows()
    {
        var path = Path.Combine(_folder, "customers.csv");
        // The headers use spaced and underscored forms of the names. Row 1 has a quoted comma, row
        // 2 has doubled quotes, and row 3 has an empty City, which makes it an Error.
        File.WriteAllText(path, """
            Name,Line 1,City,State,Postal_Code,GST Number
            "Acme, Ltd",1 Road,Mumbai,Maharashtra,400001,27AAA
            New Buyer,"2 ""B"" Road",Pune,Maharashtra,411001,
            No City,3 Road,,Goa,403001,
            """);
        // The existing name differs from the row's name, and its GST number is lowercase. The
        // Update status and reused Id show that the match is made on GST number without regard to
        // case.
        var existing = new Customer(Guid.NewGuid(), "Old name", new Address("x", "", "y", "z", "1", "India"), GstNumber: "27aaa");

        var preview = CustomerSpreadsheet.Preview(path, [existing]);

        Assert.Equal([ImportRowStatus.Update, ImportRowStatus.New, ImportRowStatus.Error], preview.Rows.Select(row => row.Status));
        Assert.Equal(existing.Id, ((Customer)preview.Rows[0].Entity!).Id);
        Assert.Equal("Acme, Ltd", preview.Rows[0].Key);
        Assert.Equal("2 \"B\" Road", ((Customer)preview.Rows[1].Entity!).BillingAddress.Line1);
        Assert.Equal("1 new, 1 updates, 1 errors", preview.SummaryText);
        // The error row does not block the import, because at least one valid row remains.
        Assert.True(preview.CanImport);

        // A file with only Name and City lacks required columns. That gives exactly one file
        // error, and the file cannot be imported.
        File.WriteAllText(path, "Name,City\nA,B\n");
        var missing = CustomerSpreadsheet.Preview(path, []);
        Assert.False(missing.CanImport);
        Assert.Contains("Required columns", Assert.Single(missing.FileErrors));
    }

    [Fact]
    public void ProductXlsxPreviewReadsRatesAndRejectsBadRows()
    {
        var path = Path.Combine(_folder, "products.xlsx");
        SpreadsheetIO.WriteExcel(path, "Products", ["Item Code", "Name", "HSN Code", "Unit", "Rate", "GST Percent"],
        [
            ["P1", "Sensor", "9032", "Nos", 1250.5m, 18],
            ["P2", "Kit", "8302", "Nos", -1, 18],
            ["P1", "Again", "9032", "Nos", 1, 18],
        ]);

        // The existing code "p1" matches row "P1", so item codes match without regard to case. Row
        // 2 fails for its negative rate. Row 3 fails because it repeats P1 from the same file.
        var preview = ProductSpreadsheet.Preview(path, [new Product("p1", "Old", "Old", "9032", "Nos", 1m, 9m, 9m, 18m)]);

        Assert.Equal([ImportRowStatus.Update, ImportRowStatus.Error, ImportRowStatus.Error], preview.Rows.Select(row => row.Status));
        var product = (Product)preview.Rows[0].Entity!;
        // The single GST column of 18 is split into 9 for CGST and 9 for SGST, with IGST kept at
        // 18.
        Assert.Equal((1250.5m, 9m, 9m, 18m), (product.Rate, product.CgstPercent, product.SgstPercent, product.IgstPercent));
        var textPath = Path.Combine(_folder, "products.txt");
        File.WriteAllText(textPath, "ItemCode,Name\n");
        // The file is rejected by its .txt extension, even though its content is valid CSV.
        Assert.Equal("Choose an .xlsx, .xlsm or .csv file.", Assert.Single(ProductSpreadsheet.Preview(textPath, []).FileErrors));
    }

    [Fact]
    public void ExportedRegistersPreviewBackTheSameRecords()
    {
        var customer = new Customer(Guid.NewGuid(), "Acme", new Address("1 Road", "Unit 2", "Mumbai", "Maharashtra", "400001", "India"), null, "27AAA", "PAN1", "+91 1", "a@b.c");
        var product = new Product("P1", "Sensor", "Temperature sensor", "9032", "Nos", 12500.75m, 9m, 9m, 18m, "Hardware", "890123");
        var customersPath = Path.Combine(_folder, "customers.xlsx");
        var productsPath = Path.Combine(_folder, "products.xlsx");

        // Exporting and then previewing gives back records equal to the originals, so every
        // exported column is read back in.
        CustomerSpreadsheet.ExportAll(customersPath, [customer]);
        ProductSpreadsheet.ExportAll(productsPath, [product]);

        Assert.Equal(customer, CustomerSpreadsheet.Preview(customersPath, [customer]).Rows.Single().Entity);
        Assert.Equal(product, ProductSpreadsheet.Preview(productsPath, [product]).Rows.Single().Entity);
    }
}
