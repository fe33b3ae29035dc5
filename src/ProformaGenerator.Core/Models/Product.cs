/*
 * Catalogue product record with price, HSN code and split GST rates.
 */
namespace ProformaGenerator.Core.Models;

public sealed record Product(
    string ItemCode,
    string Name,
    string Description,
    string HsnCode,
    string Unit,
    decimal Rate,
    decimal CgstPercent,
    decimal SgstPercent,
    decimal IgstPercent,
    string? Category = null,
    string? Barcode = null,
    string? PhotoPath = null)
{
    /// <summary>
    /// A positive IGST replaces the CGST plus SGST sum, e.g. CGST/SGST/IGST 9/9/0 gives 18 and
    /// 0/0/12 gives 12.
    /// </summary>
    public decimal TotalGstPercent => IgstPercent > 0 ? IgstPercent : CgstPercent + SgstPercent;

    public ProductImage Image => new(PhotoPath);
}
