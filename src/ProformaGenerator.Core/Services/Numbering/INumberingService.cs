/*
 * Declares numbering lookups: the next invoice number by date, the next number by document type
 * and date, and the profile for a type.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface INumberingService
{
    Task<string> GetNextInvoiceNumberAsync(DateOnly invoiceDate, CancellationToken cancellationToken = default);

    Task<string> GetNextDocumentNumberAsync(
        DocumentType documentType,
        DateOnly documentDate,
        CancellationToken cancellationToken = default);

    Task<NumberingProfile> GetProfileAsync(DocumentType documentType, CancellationToken cancellationToken = default);
}
