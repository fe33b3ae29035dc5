namespace ProformaGenerator.Core.Models;

/// <summary>
/// Tax-relevant context for calculating an invoice.
/// </summary>
public sealed record InvoiceTaxContext(
    TaxJurisdictionKind Jurisdiction,
    TaxPricingMode PricingMode = TaxPricingMode.Exclusive,
    bool CustomerTaxExempt = false,
    bool TaxableFreight = false,
    bool TaxableInsurance = false,
    decimal OverallDiscountAmount = 0m,
    int RoundingDecimals = 2);
