/*
 * Declares enums for tax jurisdiction, price mode and line treatment.
 */
namespace ProformaGenerator.Core.Models;

public enum TaxJurisdictionKind
{
    IntraState,
    InterState,
    Export,
}

public enum TaxPricingMode
{
    Exclusive,
    Inclusive,
}

public enum TaxTreatment
{
    Taxable,
    Exempt,
    ZeroRated,
    OutOfScope,
    /// <summary>
    /// These aliases share Taxable's value, so Standard == InclusiveOfRate == Taxable.
    /// </summary>
    Standard = Taxable,
    InclusiveOfRate = Taxable,
}
