/*
 * Declares an async persistence contract in which every method takes an optional cancellation
 * token. It has save and delete pairs for invoices, customers, products and templates, and a save
 * only for the company profile. It also covers document-number lookups, usage checks, invoice
 * status and a per-document event log. Entities use different keys: invoices and products use
 * strings, customers and templates use Guids. Default company terms sit beside it as an
 * assembly-internal constant.
 */
using ProformaGenerator.Core.Models;
using System.Threading;
using System.Threading.Tasks;
using System;


namespace ProformaGenerator.Core.Persistence;

public interface IProformaRepository
{
    string DatabasePath { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<DashboardSnapshot> LoadDashboardSnapshotAsync(CancellationToken cancellationToken = default);

    Task SaveInvoiceAsync(ProformaInvoice invoice, CancellationToken cancellationToken = default);

    Task DeleteInvoiceAsync(string invoiceNumber, CancellationToken cancellationToken = default);

    Task SaveCustomerAsync(Customer customer, CancellationToken cancellationToken = default);

    Task DeleteCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike AllocateDocumentNumberAsync below, this method takes no document type, only a date.
    /// </summary>
    Task<string> GetNextInvoiceNumberAsync(DateOnly invoiceDate, CancellationToken cancellationToken = default);

    Task<string> AllocateDocumentNumberAsync(
        DocumentType documentType,
        DateOnly documentDate,
        CancellationToken cancellationToken = default);

    Task<NumberingProfile> GetNumberingProfileAsync(
        DocumentType documentType,
        CancellationToken cancellationToken = default);

    Task<bool> CustomerHasInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default);

    Task SaveProductAsync(Product product, CancellationToken cancellationToken = default);

    Task DeleteProductAsync(string itemCode, CancellationToken cancellationToken = default);

    Task<bool> ProductUsedInInvoicesAsync(string itemCode, CancellationToken cancellationToken = default);

    Task SaveCompanyProfileAsync(CompanyProfile company, CancellationToken cancellationToken = default);

    Task SaveDocumentTemplateAsync(DocumentTemplate template, CancellationToken cancellationToken = default);

    Task DeleteDocumentTemplateAsync(Guid templateId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Because the result type is nullable, callers must handle a null status.
    /// </summary>
    Task<DocumentStatus?> TryGetInvoiceStatusAsync(string invoiceNumber, CancellationToken cancellationToken = default);

    Task SaveDocumentEventAsync(DocumentEvent documentEvent, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentEvent>> LoadDocumentEventsAsync(
        DocumentType documentType,
        string documentNumber,
        CancellationToken cancellationToken = default);
}

internal static class TermsDefaults
{
    /// <summary>
    /// This is a raw string literal, so the closing quotes' indentation is stripped from every
    /// line. The newlines after the opening quotes and before the closing quotes are not part of
    /// the value, so the text starts at "1." and ends at "jurisdiction.".
    /// </summary>
    public const string CompanyTerms = """
                                       1. This is a proforma invoice and not a tax invoice.
                                       2. Prices are valid until the date mentioned above unless otherwise stated.
                                       3. Payment terms are as mutually agreed between buyer and seller.
                                       4. Goods once sold will not be taken back unless agreed in writing.
                                       5. Subject to local jurisdiction.
                                       """;
}
