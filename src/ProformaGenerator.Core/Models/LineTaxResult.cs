namespace ProformaGenerator.Core.Models;

/// <summary>
/// Tax result for a single line item (or line-like charge).
/// </summary>
public sealed record LineTaxResult(
    decimal GrossAmount,
    decimal DiscountAmount,
    decimal TaxableAmount,
    TaxTreatment Treatment,
    TaxRateSnapshot Rates,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal CessAmount,
    decimal TaxAmount,
    decimal LineTotal);
