/*
 * Saves proforma invoices and writes their lifecycle history. SaveAsync reads the stored status
 * first so it can tell a first save from a later one. It then saves and records a Created or
 * Edited event, followed by Issued or Cancelled events when the status reaches those values.
 * Reading after the save would make every save look like an edit. Deletion only forwards to the
 * repository.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class InvoiceService : IInvoiceService
{
    private readonly IProformaRepository _repository;
    private readonly IDocumentLifecycleService _lifecycle;

    public InvoiceService(IProformaRepository repository, IDocumentLifecycleService lifecycle)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    }

    public async Task SaveAsync(ProformaInvoice invoice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        // A null result means the number is treated as a new document.
        var priorStatus = await _repository.TryGetInvoiceStatusAsync(invoice.InvoiceNumber, cancellationToken)
            .ConfigureAwait(false);

        await _repository.SaveInvoiceAsync(invoice, cancellationToken).ConfigureAwait(false);

        if (priorStatus is null)
        {
            var existingEvents = await _lifecycle.GetEventsAsync(DocumentType.Proforma, invoice.InvoiceNumber, cancellationToken)
                .ConfigureAwait(false);

            // A number that already has a Duplicated event was logged as a copy before its first
            // save. That first save is therefore logged as Edited, not Created.
            var isDuplicateTarget = existingEvents.Any(item => item.EventType == DocumentEventType.Duplicated);
            await _lifecycle.RecordAsync(
                DocumentEvent.Create(
                    DocumentType.Proforma,
                    invoice.InvoiceNumber,
                    isDuplicateTarget ? DocumentEventType.Edited : DocumentEventType.Created,
                    isDuplicateTarget ? "First save after duplicate" : "Document created",
                    toStatus: invoice.Status),
                cancellationToken).ConfigureAwait(false);

            // New documents count as coming from Draft, so one first saved as Issued also gets an
            // Issued event with no from-status.
            await RecordStatusTransitionEventsAsync(invoice.InvoiceNumber, DocumentStatus.Draft, invoice.Status, isNewDocument: true, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Each later save logs one Edited event. Draft to Issued gives 'Status Draft → Issued'
        // with both statuses, and an unchanged status gives 'Document saved'.
        await _lifecycle.RecordAsync(
            DocumentEvent.Create(
                DocumentType.Proforma,
                invoice.InvoiceNumber,
                DocumentEventType.Edited,
                priorStatus.Value == invoice.Status
                    ? "Document saved"
                    : $"Status {priorStatus.Value} → {invoice.Status}",
                fromStatus: priorStatus,
                toStatus: invoice.Status),
            cancellationToken).ConfigureAwait(false);

        // Transition events are added only when the status actually changed.
        if (priorStatus.Value != invoice.Status)
        {
            await RecordStatusTransitionEventsAsync(invoice.InvoiceNumber, priorStatus.Value, invoice.Status, isNewDocument: false, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null or blank number throws before the repository is called, and no lifecycle event is
    /// recorded on delete.
    /// </summary>
    public Task DeleteAsync(string invoiceNumber, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invoiceNumber);
        return _repository.DeleteInvoiceAsync(invoiceNumber, cancellationToken);
    }

    private async Task RecordStatusTransitionEventsAsync(
        string invoiceNumber,
        DocumentStatus fromStatus,
        DocumentStatus toStatus,
        bool isNewDocument,
        CancellationToken cancellationToken)
    {
        // For existing documents, the fromStatus test repeats the caller's change check. For new
        // ones the event's from-status is null. Statuses other than Issued and Cancelled add
        // nothing here.
        if (toStatus == DocumentStatus.Issued &&
            (isNewDocument || fromStatus != DocumentStatus.Issued))
        {
            await _lifecycle.RecordAsync(
                DocumentEvent.Create(
                    DocumentType.Proforma,
                    invoiceNumber,
                    DocumentEventType.Issued,
                    "Document issued",
                    fromStatus: isNewDocument ? null : fromStatus,
                    toStatus: DocumentStatus.Issued),
                cancellationToken).ConfigureAwait(false);
        }

        if (toStatus == DocumentStatus.Cancelled &&
            (isNewDocument || fromStatus != DocumentStatus.Cancelled))
        {
            await _lifecycle.RecordAsync(
                DocumentEvent.Create(
                    DocumentType.Proforma,
                    invoiceNumber,
                    DocumentEventType.Cancelled,
                    "Document cancelled",
                    fromStatus: isNewDocument ? null : fromStatus,
                    toStatus: DocumentStatus.Cancelled),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
