/*
 * Forwards numbering requests to the repository, which both allocates the next document number for
 * a type and date and supplies the numbering profile for a type; this class holds no numbering
 * logic or state of its own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Delegates document numbering to the repository.
/// </summary>
public sealed class NumberingService : INumberingService
{
    private readonly IProformaRepository _repository;

    public NumberingService(IProformaRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// An invoice number is a proforma document number: this uses the same allocation path with
    /// DocumentType.Proforma fixed.
    /// </summary>
    public Task<string> GetNextInvoiceNumberAsync(DateOnly invoiceDate, CancellationToken cancellationToken = default) =>
        GetNextDocumentNumberAsync(DocumentType.Proforma, invoiceDate, cancellationToken);

    /// <summary>
    /// Each call reaches AllocateDocumentNumberAsync, so how numbers advance between calls is
    /// decided by the repository.
    /// </summary>
    public Task<string> GetNextDocumentNumberAsync(
        DocumentType documentType,
        DateOnly documentDate,
        CancellationToken cancellationToken = default) =>
        _repository.AllocateDocumentNumberAsync(documentType, documentDate, cancellationToken);

    public Task<NumberingProfile> GetProfileAsync(
        DocumentType documentType,
        CancellationToken cancellationToken = default) =>
        _repository.GetNumberingProfileAsync(documentType, cancellationToken);
}
