namespace ProformaGenerator.Core.Models;

/// <summary>
/// Numbering is defined per document type so proforma, quotation, and tax invoice
/// can track separate sequences and roll over periods.
/// </summary>
public enum NumberingResetPolicy
{
    /// <summary>
    /// Never keeps one unbroken sequence. The other two roll over by period.
    /// </summary>
    Never,
    CalendarYear,
    FinancialYear,
}
