/*
 * Declares a document event log that records or reads events by type and number, with shorthand
 * recorders for duplication, export and conversion.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface IDocumentLifecycleService
{
    Task RecordAsync(DocumentEvent documentEvent, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentEvent>> GetEventsAsync(
        DocumentType documentType,
        string documentNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The argument order is new then source, the reverse of RecordConvertedAsync, which takes
    /// source then target.
    /// </summary>
    Task RecordDuplicatedAsync(string newDocumentNumber, string sourceDocumentNumber, CancellationToken cancellationToken = default);

    Task RecordExportedAsync(string documentNumber, string? details = null, CancellationToken cancellationToken = default);

    Task RecordConvertedAsync(
        string sourceDocumentNumber,
        string targetDocumentNumber,
        DocumentType targetDocumentType,
        CancellationToken cancellationToken = default);
}
