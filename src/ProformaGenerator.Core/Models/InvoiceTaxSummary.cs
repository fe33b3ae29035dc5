namespace ProformaGenerator.Core.Models;

/// <summary>
/// Frozen tax and total figures for a <see cref="ProformaInvoice"/> (snapshot semantics).
/// </summary>
public sealed record InvoiceTaxSummary(
    decimal ItemsTaxableAmount,
    decimal ItemsCgstAmount,
    decimal ItemsSgstAmount,
    decimal ItemsIgstAmount,
    decimal ItemsCessAmount,
    decimal ItemsTaxAmount,
    decimal OverallDiscountAmount,
    decimal FreightAmount,
    decimal InsuranceAmount,
    decimal OtherChargesAmount,
    decimal GrandTotal);
