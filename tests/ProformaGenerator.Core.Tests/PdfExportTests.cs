/*
 * Renders proforma invoices to PDF through the document service and reads the output back with
 * PdfPig to check text, page count and images. Every test builds its invoice with Request: a Pune
 * seller, a Bengaluru buyer and a given number of bearing lines, each sold twice, with freight of
 * 150. Files written during a test go into a temporary folder that Dispose removes.
 */
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Services;
using UglyToad.PdfPig;

namespace ProformaGenerator.Core.Tests;

public sealed class PdfExportTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("pg-pdf-");
    private readonly DocumentService _documents = new(new ProformaPdfExporter());

    public void Dispose() => _folder.Delete(recursive: true);

    [Theory]
    [InlineData(ProformaTemplateKind.Classic)]
    [InlineData(ProformaTemplateKind.Corporate)]
    [InlineData(ProformaTemplateKind.Modern)]
    [InlineData(ProformaTemplateKind.Export)]
    public void EachTemplatePrintsNumberCustomerAndGrandTotal(ProformaTemplateKind template)
    {
        // Two lines priced 125.5 and 251, each sold twice, make 753 taxable. The states differ, so
        // IGST is 18% of 753 = 135.54, and adding 150 freight gives 1,038.54.
        var request = Request(2) with { Options = new ProformaPrintOptions(template) };

        var text = string.Join(" ", Pages(_documents.GeneratePdf(request)));

        Assert.Contains("PI-2026-00042", text);
        Assert.Contains("Kaveri Engineering Works", text);
        Assert.Contains("₹1,038.54", text);
    }

    [Fact]
    public void LongInvoiceRunsOntoMorePagesWithNumberedFooters()
    {
        // Sixty lines are expected to overflow one page, and the footer on the second page counts
        // the total pages.
        var pages = Pages(_documents.GeneratePdf(Request(60)));

        Assert.True(pages.Count > 1);
        Assert.Contains($"Page 2 of {pages.Count}", pages[1]);
    }

    [Fact]
    public void TermsDocumentPagesAreAppended()
    {
        var termsPath = Path.Combine(_folder.FullName, "terms.pdf");
        // A sixty-line invoice PDF serves as the terms document, so more than one page gets
        // appended.
        File.WriteAllBytes(termsPath, _documents.GeneratePdf(Request(60)));
        var request = Request(2);
        request = request with
        {
            Invoice = request.Invoice with { Company = request.Invoice.Company with { TermsDocumentPath = termsPath } },
            Options = new ProformaPrintOptions(AttachTermsDocument: true)
        };

        var pages = Pages(_documents.GeneratePdf(request));

        // Appending must add exactly the terms pages to what the same invoice prints without them.
        Assert.Equal(Pages(_documents.GeneratePdf(Request(2))).Count + Pages(File.ReadAllBytes(termsPath)).Count, pages.Count);
    }

    [Fact]
    public void ProductPhotosAreDrawnIntoTheLineTable()
    {
        var photoPath = Path.Combine(_folder.FullName, "photo.png");
        // The inline bytes are saved as photo.png and given to every product as its photo.
        File.WriteAllBytes(photoPath, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        var request = Request(2, photoPath) with { Options = new ProformaPrintOptions(IncludeProductPhotos: true) };

        using var pdf = PdfDocument.Open(_documents.GeneratePdf(request));

        // Both lines carry the photo, so the first page holds two images, and the second item's
        // code must still be printed there.
        Assert.Equal(2, pdf.GetPage(1).GetImages().Count());
        Assert.Contains("PRD-002", string.Join(" ", pdf.GetPage(1).GetWords().Select(word => word.Text)));
    }

    /// <summary>
    /// Each page becomes one string of its words joined by single spaces, which lets multi-word
    /// phrases such as the page footer be matched with Contains.
    /// </summary>
    private static List<string> Pages(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToList();
    }

    private static ProformaPrintRequest Request(int lines, string? photoPath = null)
    {
        var company = new CompanyProfile("Shree Ganesh Supplies", new Address("Plot 14, MIDC", "", "Pune", "Maharashtra", "411026", "India"));
        var customer = new Customer(Guid.NewGuid(), "Kaveri Engineering Works", new Address("22 Estate", "", "Bengaluru", "Karnataka", "560058", "India"));
        // Item codes run PRD-001, PRD-002 and so on, and line n is priced 125.5 × n.
        var products = Enumerable.Range(1, lines)
            .Select(index => new Product($"PRD-{index:000}", "Bearing", $"Ball bearing 62{index:00}", "8482", "Nos", 125.5m * index, 9m, 9m, 18m, PhotoPath: photoPath))
            .ToList();
        var invoice = new ProformaInvoice(
            "PI-2026-00042",
            new DateOnly(2026, 7, 1),
            company,
            customer,
            products.Select(product => InvoiceLineItem.FromProduct(product, 2m)).ToList(),
            Freight: 150m);
        // The products are also passed keyed by item code, alongside the invoice lines built from
        // them.
        return new ProformaPrintRequest(invoice, products.ToDictionary(product => product.ItemCode), new ProformaPrintOptions());
    }
}
