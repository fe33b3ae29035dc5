/*
 * Describes how one document type is numbered, by prefix, token pattern, starting sequence,
 * padding and reset policy, and supplies fixed defaults for proforma, quotation and tax invoice
 * documents.
 */
namespace ProformaGenerator.Core.Models;

public sealed record NumberingProfile(
    Guid Id,
    DocumentType DocumentType,
    string Name,
    string Prefix,
    string Pattern,
    int StartSequence,
    int Padding,
    NumberingResetPolicy ResetPolicy,
    int FinancialYearStartMonth = 4)
{
    /// <summary>
    /// Ids are parsed from constant strings, so repeated calls return equal records; all three
    /// defaults start at 1, pad to 5 and reset by financial year from month 4.
    /// </summary>
    public static NumberingProfile CreateDefaultProforma() => new(
        Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa1"),
        DocumentType.Proforma,
        "Proforma",
        "PI",
        "PI-{YEAR}-{SEQ}",
        1,
        5,
        NumberingResetPolicy.FinancialYear,
        4);

    public static NumberingProfile CreateDefaultQuotation() => new(
        Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa2"),
        DocumentType.Quotation,
        "Quotation",
        "QT",
        "QT-{YEAR}-{SEQ}",
        1,
        5,
        NumberingResetPolicy.FinancialYear,
        4);

    public static NumberingProfile CreateDefaultTaxInvoice() => new(
        Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaa3"),
        DocumentType.TaxInvoice,
        "Tax Invoice",
        "INV",
        "INV-{YEAR}-{SEQ}",
        1,
        5,
        NumberingResetPolicy.FinancialYear,
        4);
}
