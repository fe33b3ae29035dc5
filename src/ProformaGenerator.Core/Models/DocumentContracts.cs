/*
 * Holds the shared document vocabulary: statuses, document types, event kinds, a customer snapshot
 * record and an audit event record. A customer is copied into a snapshot with From and rebuilt
 * with ToCustomer. Create stamps each event with a fresh id and the current UTC time. Stored
 * status text is read back by Parse, which maps three extra words onto existing statuses.
 */
namespace ProformaGenerator.Core.Models;

public enum DocumentStatus
{
    Draft,
    Locked,
    Issued,
    Accepted,
    Rejected,
    Expired,
    Archived,
    Converted,
    Cancelled
}

public enum DocumentType
{
    Proforma,
    Quotation,
    TaxInvoice,
    /// <summary>
    /// ProformaInvoice has the same underlying value as Proforma, so comparisons and switches treat
    /// the two names as one value.
    /// </summary>
    ProformaInvoice = Proforma
}

public sealed record DocumentCustomerSnapshot(
    Guid CustomerId,
    string Name,
    Address BillingAddress,
    Address? ShippingAddress = null,
    string? GstNumber = null,
    string? PanNumber = null,
    string? PhoneNumber = null,
    string? Email = null,
    bool IsTaxExempt = false)
{
    /// <summary>
    /// Throws on null, then passes fields in the same order ToCustomer uses, so a round trip keeps
    /// the id and all eight other values.
    /// </summary>
    public static DocumentCustomerSnapshot From(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return new DocumentCustomerSnapshot(
            customer.Id,
            customer.Name,
            customer.BillingAddress,
            customer.ShippingAddress,
            customer.GstNumber,
            customer.PanNumber,
            customer.PhoneNumber,
            customer.Email,
            customer.IsTaxExempt);
    }

    public Customer ToCustomer() => new(
        CustomerId,
        Name,
        BillingAddress,
        ShippingAddress,
        GstNumber,
        PanNumber,
        PhoneNumber,
        Email,
        IsTaxExempt);
}

public enum DocumentEventType
{
    Created,
    Updated,
    Approved,
    Duplicated,
    RevisionCreated,
    StatusChanged,
    Archived,
    Restored,
    Converted,
    ExportedPdf,
    ExportedExcel,
    Printed,
    Edited,
    Issued,
    Exported,
    Cancelled
}

public sealed record DocumentEvent(
    Guid Id,
    DocumentType DocumentType,
    string DocumentNumber,
    DocumentEventType EventType,
    DateTimeOffset OccurredAtUtc,
    string? Details = null,
    DocumentStatus? FromStatus = null,
    DocumentStatus? ToStatus = null,
    string? RelatedDocumentNumber = null)
{
    public static DocumentEvent Create(
        DocumentType documentType,
        string documentNumber,
        DocumentEventType eventType,
        string? details = null,
        DocumentStatus? fromStatus = null,
        DocumentStatus? toStatus = null,
        string? relatedDocumentNumber = null)
    {
        // Null, empty or whitespace numbers throw. Text fields are trimmed, and blank optional
        // ones become null, so a details value of "  " is stored as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(documentNumber);

        return new DocumentEvent(
            Guid.NewGuid(),
            documentType,
            documentNumber.Trim(),
            eventType,
            DateTimeOffset.UtcNow,
            string.IsNullOrWhiteSpace(details) ? null : details.Trim(),
            fromStatus,
            toStatus,
            string.IsNullOrWhiteSpace(relatedDocumentNumber) ? null : relatedDocumentNumber.Trim());
    }
}

public static class DocumentStatusParser
{
    public static DocumentStatus Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DocumentStatus.Draft;
        }

        // For example, " sent " becomes "SENT" and maps to Issued, "locked" reaches TryParse and
        // yields Locked, and "unknown" falls through to Draft.
        return value.Trim().ToUpperInvariant() switch
        {
            "SENT" => DocumentStatus.Issued,
            "PAID" => DocumentStatus.Accepted,
            "OVERDUE" => DocumentStatus.Expired,
            _ when Enum.TryParse<DocumentStatus>(value.Trim(), ignoreCase: true, out var status) => status,
            _ => DocumentStatus.Draft
        };
    }

    /// <summary>
    /// Writes the enum name, which Parse reads back through its case-insensitive TryParse branch.
    /// </summary>
    public static string ToStorageString(DocumentStatus status) => status.ToString();
}
