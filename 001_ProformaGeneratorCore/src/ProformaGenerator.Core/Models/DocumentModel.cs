namespace ProformaGenerator.Core.Models;

public static class DocumentModel
{
    public const string ProformaDocumentKind = "Proforma";
}

public enum DocumentStatus
{
    Draft,
    Issued,
    Accepted,
    Rejected,
    Expired,
    Cancelled,
}

public enum DocumentType
{
    Proforma,
    Quotation,
    TaxInvoice,
}
