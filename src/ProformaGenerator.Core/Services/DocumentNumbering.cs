/*
 * Turns a numbering profile, a document date and a sequence into a document number, and reads the
 * sequence back. NumberingPeriodResolver picks the key a running sequence is counted under: one
 * for all time, per calendar year, or per financial year. DocumentNumberFormatter fills the
 * profile's pattern placeholders, and InvoiceNumberGenerator wraps it with a fixed
 * prefix-year-sequence pattern.
 */
using System.Globalization;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Resolves which running-number bucket applies on a given document date.
/// </summary>
public static class NumberingPeriodResolver
{
    public static string ResolvePeriodKey(NumberingProfile profile, DateOnly documentDate)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // For 2027-01-15 with an April start: Never gives 'ALL', CalendarYear gives 'CY:2027' and
        // FinancialYear gives 'FY:2026'. An unknown policy falls back to the calendar-year key.
        return profile.ResetPolicy switch
        {
            NumberingResetPolicy.Never => "ALL",
            NumberingResetPolicy.CalendarYear => $"CY:{documentDate.Year}",
            NumberingResetPolicy.FinancialYear => $"FY:{ResolveFinancialYearStartYear(documentDate, profile.FinancialYearStartMonth)}",
            _ => $"CY:{documentDate.Year}",
        };
    }

    /// <summary>
    /// For a 1-Apr start: dates 1-Apr → 31-Mar belong to the financial year that started on 1-Apr of the first year.
    /// Example 2027-01-15 with FY Apr → FY 2026; 2027-05-01 → FY 2027.
    /// </summary>
    public static int ResolveFinancialYearStartYear(DateOnly documentDate, int financialYearStartMonth = 4)
    {
        // An out-of-range month falls back to April instead of throwing, so 0 or 13 behave as 4.
        var startMonth = financialYearStartMonth is >= 1 and <= 12 ? financialYearStartMonth : 4;
        return documentDate.Month < startMonth ? documentDate.Year - 1 : documentDate.Year;
    }

    public static (DateOnly Start, DateOnly ExclusiveEnd) ResolveFinancialYearRange(DateOnly documentDate, int financialYearStartMonth = 4)
    {
        var fyStart = ResolveFinancialYearStartYear(documentDate, financialYearStartMonth);
        var startMonth = financialYearStartMonth is >= 1 and <= 12 ? financialYearStartMonth : 4;
        // For a date in FY 2026 with an April start, the range is 2026-04-01 up to but excluding
        // 2027-04-01.
        var inclusiveStart = new DateOnly(fyStart, startMonth, 1);
        var exclusiveEnd = inclusiveStart.AddYears(1);
        return (inclusiveStart, exclusiveEnd);
    }
}

public static class DocumentNumberFormatter
{
    public static string Format(NumberingProfile profile, DateOnly documentDate, int sequence)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (sequence < 0)
            throw new ArgumentOutOfRangeException(nameof(sequence));

        var fyStart = NumberingPeriodResolver.ResolveFinancialYearStartYear(documentDate, profile.FinancialYearStartMonth);
        // Padding is clamped to 1–12 digits. With padding 4, sequence 7 becomes '0007', and a
        // longer sequence such as 12345 is written in full.
        var pad = Math.Clamp(profile.Padding, 1, 12);
        var seqText = sequence.ToString(new string('0', pad), CultureInfo.InvariantCulture);
        // Two-digit end year: start 2026 gives '2026-27', and start 2099 gives '2099-00'.
        var fyLabel = $"{fyStart}-{(fyStart + 1) % 100:00}";

        return profile.Pattern
            .Replace("{PREFIX}", profile.Prefix, StringComparison.OrdinalIgnoreCase)
            .Replace("{YEAR}", documentDate.Year.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{FY}", fyStart.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{FYLABEL}", fyLabel, StringComparison.OrdinalIgnoreCase)
            .Replace("{SEQ}", seqText, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParseSequence(string? documentNumber, out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(documentNumber))
            return false;

        // Needs at least three non-empty hyphen-separated parts and takes the last one.
        // 'PI-2027-0042' gives 42, while 'PI-0042' fails. Signs and values beyond int range also
        // fail.
        var parts = documentNumber.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            return false;

        return int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out sequence);
    }
}

/// <summary>Legacy helpers built on the configurable formatter.</summary>
public static class InvoiceNumberGenerator
{
    public static string Generate(DateOnly invoiceDate, int sequence, string prefix = "PI")
    {
        // Only prefix and pattern are overridden, so padding comes from the default proforma
        // profile.
        var profile = NumberingProfile.CreateDefaultProforma() with
        {
            Prefix = prefix,
            Pattern = prefix + "-{YEAR}-{SEQ}",
        };
        return DocumentNumberFormatter.Format(profile, invoiceDate, sequence);
    }

    /// <summary>
    /// The fixed start shared by Generate's numbers for that year, e.g. 'PI-2027-'.
    /// </summary>
    public static string YearPrefix(DateOnly invoiceDate, string prefix = "PI") => $"{prefix}-{invoiceDate:yyyy}-";

    public static bool TryParseSequence(string invoiceNumber, out int sequence)
        => DocumentNumberFormatter.TryParseSequence(invoiceNumber, out sequence);
}
