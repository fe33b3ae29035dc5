/*
 * Turns a proforma print request into a flat, render-ready snapshot of the invoice, so renderers
 * only place text and images. FromRequest reads the invoice, its company and customer, and the
 * print options, then fills every field. Optional text that is missing becomes an em dash, and
 * image paths are kept only when the file exists on disk. Addresses are broken into display lines
 * by FormatAddressLines and then joined with commas for the single-line text fields. The HSN code
 * and terms each follow their own fallback rules.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Documents.Composition;

/// <summary>
/// Describes the currently active proforma invoice in a shape that renderers
/// can consume without performing any formatting themselves.
/// </summary>
public sealed record InvoiceDocumentModel(
    string DocumentTitle,
    string CompanyName,
    string CompanyAddressText,
    IReadOnlyList<string> CompanyAddressLines,
    string? LogoPath,
    string? QrCodePath,
    string? SignaturePath,
    string CompanyPhone,
    string CompanyEmail,
    string CompanyWebsite,
    string CompanyGstin,
    string CompanyPan,
    DocumentBankModel Bank,
    string InvoiceNumber,
    string InvoiceDateText,
    string ValidUntilText,
    string PoReference,
    string Salesperson,
    string CurrencyCode,
    string StatusText,
    DocumentPartyModel BillTo,
    DocumentPartyModel ShipTo,
    IReadOnlyList<DocumentLineItemModel> LineItems,
    bool IncludeProductPhotos,
    IReadOnlyList<GstBreakupRow> TaxSummaryRows,
    string AmountInWordsText,
    DocumentTotalsModel Totals,
    string? Notes,
    IReadOnlyList<string> TermsLines)
{
    /// <summary>
    /// Throws on a null request; the disk checks for photos, logo, QR code and signature happen
    /// here, at build time, so a file added later is not picked up by an existing model.
    /// </summary>
    public static InvoiceDocumentModel FromRequest(ProformaPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var invoice = request.Invoice;
        var company = invoice.Company;
        var customer = invoice.Customer;
        var options = request.Options;

        var lineItems = new List<DocumentLineItemModel>();
        // Line numbers follow the invoice's item order and start at 1, so three items are numbered
        // 1, 2 and 3 whatever their item codes.
        var serial = 1;
        foreach (var item in invoice.Items)
        {
            string? photoPath = null;
            // A photo is attached only when photos are enabled, the item code matches a known
            // product, that product's path is not blank and the file exists; the path is then made
            // absolute against the current working directory, and otherwise stays null.
            if (options.IncludeProductPhotos
                && request.ProductsByCode.TryGetValue(item.ItemCode, out var product)
                && !string.IsNullOrWhiteSpace(product.PhotoPath)
                && File.Exists(product.PhotoPath))
            {
                photoPath = Path.GetFullPath(product.PhotoPath);
            }

            lineItems.Add(new DocumentLineItemModel(
                Index: serial++,
                ItemCode: item.ItemCode,
                Description: item.Description,
                Unit: item.Unit,
                HsnCode: ResolveHsn(item, request),
                Quantity: item.Quantity,
                Rate: item.Rate,
                GstPercent: item.GstPercent,
                LineTotal: item.LineTotal,
                PhotoPath: photoPath));
        }

        // Splitting on both CR and LF with empty entries removed drops blank lines, so "A\r\n\r\n
        // B " yields the two lines "A" and "B"; empty terms yield an empty array.
        var termLines = ResolveTerms(invoice)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line => !string.IsNullOrWhiteSpace(line))
            .ToArray();

        var companyAddressLines = FormatAddressLines(company.Address);
        var billingAddressLines = FormatAddressLines(customer.BillingAddress);
        // A customer with no shipping address gets the billing address repeated under Ship To.
        var shippingAddressLines = FormatAddressLines(customer.ShippingAddress ?? customer.BillingAddress);

        return new InvoiceDocumentModel(
            DocumentTitle: "PROFORMA INVOICE",
            CompanyName: company.Name,
            CompanyAddressText: string.Join(", ", companyAddressLines),
            CompanyAddressLines: companyAddressLines,
            LogoPath: ExistingPath(company.LogoPath),
            QrCodePath: ExistingPath(company.QrCodePath),
            SignaturePath: ExistingPath(company.SignaturePath),
            CompanyPhone: company.PhoneNumber ?? "—",
            CompanyEmail: company.Email ?? "—",
            CompanyWebsite: company.Website,
            CompanyGstin: company.GstNumber ?? "—",
            CompanyPan: company.PanNumber ?? "—",
            Bank: new DocumentBankModel(
                BankName: company.BankName ?? "—",
                AccountName: company.AccountName ?? "—",
                AccountNumber: company.AccountNumber ?? "—",
                IfscCode: company.IfscCode ?? "—"),
            InvoiceNumber: invoice.InvoiceNumber,
            InvoiceDateText: AmountInWords.FormatDate(invoice.InvoiceDate),
            ValidUntilText: options.ValidUntil is { } validUntil
                ? AmountInWords.FormatDate(validUntil)
                : "—",
            PoReference: string.IsNullOrWhiteSpace(options.PoReference) ? "—" : options.PoReference,
            Salesperson: string.IsNullOrWhiteSpace(options.Salesperson) ? "—" : options.Salesperson,
            CurrencyCode: invoice.CurrencyCode,
            StatusText: invoice.Status.ToString(),
            BillTo: new DocumentPartyModel(
                Title: "BILL TO",
                Name: customer.Name,
                AddressText: string.Join(", ", billingAddressLines),
                GstNumber: customer.GstNumber ?? "—",
                Phone: customer.PhoneNumber ?? "—",
                Email: customer.Email ?? "—",
                Subtitle: null,
                AddressLines: billingAddressLines),
            ShipTo: new DocumentPartyModel(
                Title: "SHIP TO",
                Name: customer.Name,
                AddressText: string.Join(", ", shippingAddressLines),
                GstNumber: customer.GstNumber ?? "—",
                Phone: customer.PhoneNumber ?? "—",
                Email: customer.Email ?? "—",
                Subtitle: "If different from Bill To",
                AddressLines: shippingAddressLines),
            LineItems: lineItems,
            IncludeProductPhotos: options.IncludeProductPhotos,
            TaxSummaryRows: GstBreakupCalculator.Build(request),
            AmountInWordsText: AmountInWords.ToWords(invoice.GrandTotal, invoice.CurrencyCode),
            Totals: new DocumentTotalsModel(
                Subtotal: invoice.Subtotal,
                DiscountTotal: invoice.DiscountTotal,
                Freight: invoice.Freight,
                Insurance: invoice.Insurance,
                OtherCharges: invoice.OtherCharges,
                ChargeTotal: invoice.ChargeTotal,
                TaxableAmount: invoice.Subtotal,
                TaxTotal: invoice.TaxTotal,
                GrandTotal: invoice.GrandTotal),
            Notes: invoice.Notes,
            TermsLines: termLines);
    }

    /// <summary>
    /// The invoice's own terms take priority when they are not blank; otherwise the company's terms
    /// are used, and if neither exists the result is an empty string.
    /// </summary>
    private static string ResolveTerms(ProformaInvoice invoice)
    {
        if (!string.IsNullOrWhiteSpace(invoice.TermsAndConditions))
            return invoice.TermsAndConditions.Trim();

        return invoice.Company.TermsAndConditions?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The HSN code is looked up in order: the line item's own code (trimmed), then the matching
    /// product's code (returned as stored), then an em dash.
    /// </summary>
    private static string ResolveHsn(InvoiceLineItem item, ProformaPrintRequest request)
    {
        if (!string.IsNullOrWhiteSpace(item.HsnCode))
            return item.HsnCode.Trim();

        if (request.ProductsByCode.TryGetValue(item.ItemCode, out var product)
            && !string.IsNullOrWhiteSpace(product.HsnCode))
        {
            return product.HsnCode;
        }

        return "—";
    }

    /// <summary>
    /// Returns null for a blank path or a file that is not found, so renderers can test for null
    /// instead of touching the disk; otherwise it returns the absolute path.
    /// </summary>
    private static string? ExistingPath(string? path)
        => string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? null
            : Path.GetFullPath(path);

    private static string FormatAddress(Address address)
        => string.Join(", ", FormatAddressLines(address));

    /// <summary>
    /// Produces at most four lines (Line1, Line2, a city line, Country) and skips blank parts; a
    /// fully blank address gives an empty list, which makes the joined address text an empty
    /// string.
    /// </summary>
    private static IReadOnlyList<string> FormatAddressLines(Address address)
    {
        var lines = new List<string>(4);

        if (!string.IsNullOrWhiteSpace(address.Line1))
            lines.Add(address.Line1.Trim());

        if (!string.IsNullOrWhiteSpace(address.Line2))
            lines.Add(address.Line2.Trim());

        // Joins only the non-blank city, state and postal code with spaces; this result is used
        // only when city or state is missing, for example "Pune 411001" when there is no state.
        var cityState = string.Join(" ", new[]
        {
            string.IsNullOrWhiteSpace(address.City) ? null : address.City.Trim(),
            string.IsNullOrWhiteSpace(address.State) ? null : address.State.Trim(),
            string.IsNullOrWhiteSpace(address.PostalCode) ? null : address.PostalCode.Trim()
        }.Where(static part => part is not null));

        if (!string.IsNullOrWhiteSpace(cityState))
        {
            // Keep "City, ST" on its own line instead of bunching the whole
            // address onto one or two cramped lines.
            if (!string.IsNullOrWhiteSpace(address.City) && !string.IsNullOrWhiteSpace(address.State))
            {
                // With both city and state present, City "Pune", State "MH" and PostalCode
                // "411001" become "Pune, MH 411001"; with no postal code the line is just "Pune,
                // MH".
                var postal = string.IsNullOrWhiteSpace(address.PostalCode) ? string.Empty : " " + address.PostalCode.Trim();
                lines.Add($"{address.City.Trim()}, {address.State.Trim()}{postal}");
            }
            else
            {
                lines.Add(cityState);
            }
        }

        if (!string.IsNullOrWhiteSpace(address.Country))
            lines.Add(address.Country.Trim());

        return lines;
    }
}
