/*
 * Carries all a renderer needs: the invoice, catalogue products keyed by item code, and options
 * whose defaults give a Classic layout without photos or attached terms.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Documents;

public sealed record ProformaPrintOptions(
    ProformaTemplateKind Template = ProformaTemplateKind.Classic,
    DateOnly? ValidUntil = null,
    string? PoReference = null,
    string? Salesperson = null,
    bool IncludeProductPhotos = false,
    bool AttachTermsDocument = false);

public sealed record ProformaPrintRequest(
    ProformaInvoice Invoice,
    IReadOnlyDictionary<string, Product> ProductsByCode,
    ProformaPrintOptions Options);
