/*
 * Builds immutable GST rate snapshots, either copied from a product's percentages with cess fixed
 * at zero, or from raw percentages, where a headline-only rate is split into equal CGST and SGST
 * halves and reused whole as IGST.
 */
using System;

namespace ProformaGenerator.Core.Models;

/// <summary>
/// Immutable snapshot of the GST rates applied to a line.
/// </summary>
public sealed record TaxRateSnapshot(
    decimal HeadlinePercent,
    decimal CgstPercent,
    decimal SgstPercent,
    decimal IgstPercent,
    decimal CessPercent = 0m)
{
    public static TaxRateSnapshot FromProduct(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return new TaxRateSnapshot(
            product.TotalGstPercent,
            product.CgstPercent,
            product.SgstPercent,
            product.IgstPercent,
            0m);
    }

    public static TaxRateSnapshot FromPercents(decimal headlinePercent, decimal cgstPercent, decimal sgstPercent, decimal igstPercent, decimal cessPercent = 0m)
    {
        // The split applies only when all three component rates are zero and the headline is
        // positive; otherwise the values pass through unchanged.
        if (cgstPercent == 0m && sgstPercent == 0m && igstPercent == 0m && headlinePercent > 0m)
        {
            // Example: headline 18 gives CGST 9, SGST 9, IGST 18.
            return new TaxRateSnapshot(headlinePercent, headlinePercent / 2m, headlinePercent / 2m, headlinePercent, cessPercent);
        }

        return new TaxRateSnapshot(headlinePercent, cgstPercent, sgstPercent, igstPercent, cessPercent);
    }
}
