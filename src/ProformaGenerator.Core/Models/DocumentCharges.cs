/*
 * Holds extra per-document charges that default to zero; Total adds them, so 100 + 20 + 5 gives
 * 125.
 */
namespace ProformaGenerator.Core.Models;

public sealed record DocumentCharges(
    decimal Freight = 0,
    decimal Insurance = 0,
    decimal OtherCharges = 0
)
{
    public decimal Total => Freight + Insurance + OtherCharges;
}
