/*
 * Turns amounts into printed words and formatted figures. Indian Rupees use crore, lakh and
 * thousand, and every other currency uses billion, million and thousand. ToWords splits a rounded
 * amount into whole and hundredths parts and spells each with Words. Words peels off scale units
 * from largest to smallest and hands the remainder under a thousand to BelowThousand. A blank
 * currency code is treated as INR throughout.
 */
using System.Globalization;

namespace ProformaGenerator.Core.Documents.Composition;

/// <summary>
/// Formats amounts, dates and the grand total in words for the printed documents.
/// </summary>
public static class AmountInWords
{
    /// <summary>
    /// Indexed directly by values 0 to 19, so BelowThousand uses it for every number under twenty
    /// and for the hundreds digit.
    /// </summary>
    private static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];

    /// <summary>
    /// Indexed by the tens digit. Slots 0 and 1 are empty because numbers below twenty come from
    /// Ones.
    /// </summary>
    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    private static readonly CultureInfo IndianCulture = CultureInfo.GetCultureInfo("en-IN");

    private static readonly (long Size, string Name)[] IndianScale =
        [(10000000L, "Crore"), (100000L, "Lakh"), (1000L, "Thousand")];

    private static readonly (long Size, string Name)[] InternationalScale =
        [(1000000000L, "Billion"), (1000000L, "Million"), (1000L, "Thousand")];

    public static string ToWords(decimal amount, string currencyCode)
    {
        // The sign is dropped, so negative amounts read the same as positive ones. Rounding halves
        // away from zero means 10.005 becomes 10.01. Casting a value beyond the long range throws
        // OverflowException.
        var rounded = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var whole = (long)decimal.Truncate(rounded);
        var fraction = (int)((rounded - whole) * 100);
        var code = NormalizeCurrency(currencyCode);
        var indian = code == "INR";
        // Example for INR: for 1234567.891, whole is 1234567 and fraction is 89. The result reads
        // "Indian Rupees Twelve Lakh Thirty-Four Thousand Five Hundred and Sixty-Seven and
        // Eighty-Nine Paise Only".
        var words = indian
            ? "Indian Rupees " + Words(whole, IndianScale)
            : code + " " + Words(whole, InternationalScale);
        // The paise or cents clause appears only for a nonzero fraction. Any other code is used as
        // a prefix, as in "USD One Hundred and Five Cents Only".
        if (fraction > 0)
        {
            words += " and " + (indian ? Words(fraction, IndianScale) + " Paise" : Words(fraction, InternationalScale) + " Cents");
        }

        return words + " Only";
    }

    public static string FormatDate(DateOnly date)
        => date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    public static string FormatAmount(decimal amount, string currencyCode)
    {
        var code = NormalizeCurrency(currencyCode);
        // INR uses the en-IN currency format, which groups digits Indian style, as in
        // 12,34,567.89. Other codes get the code, a minus sign if negative, and invariant N2
        // grouping, as in "USD -1,234.50".
        if (code == "INR")
        {
            return amount.ToString("C2", IndianCulture);
        }

        var sign = amount < 0 ? "-" : string.Empty;
        return $"{code} {sign}{Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture)}";
    }

    private static string NormalizeCurrency(string? currencyCode)
        => string.IsNullOrWhiteSpace(currencyCode) ? "INR" : currencyCode.Trim().ToUpperInvariant();

    /// <summary>
    /// The quotient for each unit is spelled recursively with the same scale. In the international
    /// scale, 5,000,000,000,000 becomes "Five Thousand Billion", and Indian amounts above 99 crore
    /// become for example "One Hundred Crore".
    /// </summary>
    private static string Words(long number, (long Size, string Name)[] scale)
    {
        if (number == 0)
        {
            return Ones[0];
        }

        var parts = new List<string>();
        foreach (var (size, name) in scale)
        {
            if (number >= size)
            {
                parts.Add(Words(number / size, scale) + " " + name);
                number %= size;
            }
        }

        if (number > 0)
        {
            // The flag tells BelowThousand that a larger unit was written, so 1005 reads "One
            // Thousand and Five".
            parts.Add(BelowThousand((int)number, parts.Count > 0));
        }

        return string.Join(" ", parts);
    }

    private static string BelowThousand(int number, bool afterLargerUnit)
    {
        var words = new List<string>();
        if (number >= 100)
        {
            words.Add(Ones[number / 100] + " Hundred");
            number %= 100;
        }

        if (number > 0)
        {
            // "and" goes after a hundreds word or a larger unit only, so 67 alone is "Sixty-Seven"
            // while 567 is "Five Hundred and Sixty-Seven".
            if (words.Count > 0 || afterLargerUnit)
            {
                words.Add("and");
            }

            words.Add(number < 20
                ? Ones[number]
                : Tens[number / 10] + (number % 10 > 0 ? "-" + Ones[number % 10] : string.Empty));
        }

        return string.Join(" ", words);
    }
}
