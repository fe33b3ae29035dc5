/*
 * Represents one invoice line and derives its gross, taxable, tax and total amounts. TaxableAmount
 * is delegated to TaxComputation with a fixed context. TaxAmount applies the combined GST and cess
 * percent to that taxable amount. LineTotal adds the two together. FromProduct builds a line from
 * a product's code, unit, rate, HSN code and GST rates.
 */
namespace ProformaGenerator.Core.Models;

public sealed record InvoiceLineItem(
    string ItemCode,
    string Description,
    decimal Quantity,
    string Unit,
    decimal Rate,
    decimal DiscountAmount = 0m,
    decimal GstPercent = 0m,
    string? HsnCode = null,
    decimal CgstPercent = 0m,
    decimal SgstPercent = 0m,
    decimal IgstPercent = 0m,
    decimal CessPercent = 0m,
    TaxTreatment TaxTreatment = TaxTreatment.Taxable)
{
    public ProductSnapshot ProductSnapshot => ProductSnapshot.FromLine(this);

    public decimal GrossAmount => Quantity * Rate;

    /// <summary>
    /// The context is built here from constants and not from any invoice, so this value is the same
    /// wherever the line is used.
    /// </summary>
    public decimal TaxableAmount => TaxComputation
        .ComputeLineTax(this, new InvoiceTaxContext(
            TaxJurisdictionKind.IntraState,
            TaxPricingMode.Exclusive,
            false,
            false,
            false,
            decimal.Zero,
            2))
        .TaxableAmount;

    /// <summary>
    /// Exempt, zero-rated and out-of-scope lines carry no tax. Any other treatment taxes at
    /// GstPercent plus CessPercent, and the CGST, SGST and IGST split is not used here. For
    /// example, 333.33 at 18% gives 59.9994, which rounds to 60.00.
    /// </summary>
    public decimal TaxAmount => TaxTreatment is TaxTreatment.Exempt or TaxTreatment.ZeroRated or TaxTreatment.OutOfScope
        ? decimal.Zero
        : decimal.Round(TaxableAmount * (GstPercent + CessPercent) / 100m, 2, MidpointRounding.AwayFromZero);

    public decimal LineTotal => TaxableAmount + TaxAmount;

    public TaxRateSnapshot GetRateSnapshot() => TaxRateSnapshot.FromPercents(
        GstPercent,
        CgstPercent,
        SgstPercent,
        IgstPercent,
        CessPercent);

    /// <summary>
    /// The description falls back to the product name when the product's own description is blank.
    /// Cess is always 0 and the treatment is always Taxable, whatever the product holds.
    /// </summary>
    public static InvoiceLineItem FromProduct(Product product, decimal quantity = 1m, decimal discountAmount = 0m)
    {
        ArgumentNullException.ThrowIfNull(product);

        var description = string.IsNullOrWhiteSpace(product.Description)
            ? product.Name
            : product.Description!;
        return new InvoiceLineItem(
            product.ItemCode,
            description,
            quantity,
            product.Unit,
            product.Rate,
            discountAmount,
            product.TotalGstPercent,
            product.HsnCode,
            product.CgstPercent,
            product.SgstPercent,
            product.IgstPercent,
            0m,
            TaxTreatment.Taxable);
    }
}
