/*
 * Moves fields three ways: an existing line or a catalogue product becomes a snapshot, and a
 * snapshot becomes a new line item with a caller-chosen quantity and discount.
 */
namespace ProformaGenerator.Core.Models;

/// <summary>Immutable copy of item/tax/pricing fields captured when a product is added to a document.</summary>
public sealed record ProductSnapshot(
    string ItemCode,
    string Description,
    string Unit,
    decimal Rate,
    decimal GstPercent = 0m,
    string? HsnCode = null,
    decimal CgstPercent = 0m,
    decimal SgstPercent = 0m,
    decimal IgstPercent = 0m,
    decimal CessPercent = 0m,
    TaxTreatment TaxTreatment = TaxTreatment.Taxable)
{
    public static ProductSnapshot FromLine(InvoiceLineItem line)
    {
        // A null line throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(line);
        return new ProductSnapshot(
            line.ItemCode,
            line.Description,
            line.Unit,
            line.Rate,
            line.GstPercent,
            line.HsnCode,
            line.CgstPercent,
            line.SgstPercent,
            line.IgstPercent,
            line.CessPercent,
            line.TaxTreatment);
    }

    /// <summary>Converts a metadata product into a line snapshot (uses total GST).</summary>
    public static ProductSnapshot FromProduct(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A blank or whitespace description falls back to the name, e.g. Description " " with Name
        // "Pen" gives "Pen".
        var description = string.IsNullOrWhiteSpace(product.Description) ? product.Name : product.Description;
        // Cess is zero and treatment Taxable because a product has neither; GstPercent gets the
        // combined rate, e.g. CGST 9 plus SGST 9 gives 18.
        return new ProductSnapshot(
            product.ItemCode,
            description,
            product.Unit,
            product.Rate,
            product.TotalGstPercent,
            product.HsnCode,
            product.CgstPercent,
            product.SgstPercent,
            product.IgstPercent,
            0m,
            TaxTreatment.Taxable);
    }

    /// <summary>
    /// Only quantity and discount come from the caller, defaulting to one unit and no discount;
    /// every other field is copied from the snapshot.
    /// </summary>
    public InvoiceLineItem ToLineItem(decimal quantity = 1m, decimal discountAmount = 0m) => new(
        ItemCode,
        Description,
        quantity,
        Unit,
        Rate,
        discountAmount,
        GstPercent,
        HsnCode,
        CgstPercent,
        SgstPercent,
        IgstPercent,
        CessPercent,
        TaxTreatment);
}
