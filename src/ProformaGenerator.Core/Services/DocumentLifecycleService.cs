/*
 * Records and reads the event history of documents through the repository. RecordAsync rejects a
 * null event and persists it. The duplicate, export and convert helpers each build a proforma
 * event of a fixed kind and send it through RecordAsync, so they share its null check. Events are
 * read back by document type and number.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class DocumentLifecycleService : IDocumentLifecycleService
{
    private readonly IProformaRepository _repository;

    public DocumentLifecycleService(IProformaRepository repository) =>
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));

    public Task RecordAsync(DocumentEvent documentEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentEvent);
        return _repository.SaveDocumentEventAsync(documentEvent, cancellationToken);
    }

    public Task<IReadOnlyList<DocumentEvent>> GetEventsAsync(DocumentType documentType, string documentNumber, CancellationToken cancellationToken = default) =>
        _repository.LoadDocumentEventsAsync(documentType, documentNumber, cancellationToken);

    /// <summary>
    /// The new copy is marked as starting in Draft, and the source number is kept as the related
    /// document. The description uses the trimmed source number, but the related number is stored
    /// untrimmed. A null source number throws on Trim.
    /// </summary>
    public Task RecordDuplicatedAsync(string newDocumentNumber, string sourceDocumentNumber, CancellationToken cancellationToken = default) =>
        RecordAsync(
            DocumentEvent.Create(
                DocumentType.Proforma,
                newDocumentNumber,
                DocumentEventType.Duplicated,
                "Duplicated from " + sourceDocumentNumber.Trim(),
                toStatus: DocumentStatus.Draft,
                relatedDocumentNumber: sourceDocumentNumber),
            cancellationToken);

    /// <summary>
    /// toStatus is null, so an export event records no target status; details may be null.
    /// </summary>
    public Task RecordExportedAsync(string documentNumber, string? details = null, CancellationToken cancellationToken = default) =>
        RecordAsync(
            DocumentEvent.Create(
                DocumentType.Proforma,
                documentNumber,
                DocumentEventType.Exported,
                details,
                toStatus: null),
            cancellationToken);

    /// <summary>
    /// Logged against the source proforma, not the target; e.g. a target number ' X1 ' appears as
    /// 'X1' in the text but is stored untrimmed as related.
    /// </summary>
    public Task RecordConvertedAsync(string sourceDocumentNumber, string targetDocumentNumber, DocumentType targetDocumentType, CancellationToken cancellationToken = default) =>
        RecordAsync(
            DocumentEvent.Create(
                DocumentType.Proforma,
                sourceDocumentNumber,
                DocumentEventType.Converted,
                $"Converted to {targetDocumentType} {targetDocumentNumber.Trim()}",
                relatedDocumentNumber: targetDocumentNumber),
            cancellationToken);
}
