/*
 * Provides the built-in five-clause terms-and-conditions text as a single string.
 */
namespace ProformaGenerator.Core.Persistence;

public static class CompanyTermsDefaults
{
    /// <summary>
    /// The string is rebuilt on every read, and the clauses are joined with "\n" rather than
    /// Environment.NewLine.
    /// </summary>
    public static string Text => string.Join(
        "\n",
        "1. This is a proforma invoice and not a tax invoice.",
        "2. Prices are valid until the date mentioned above unless otherwise stated.",
        "3. Payment terms are as mutually agreed between buyer and seller.",
        "4. Goods once sold will not be taken back unless agreed in writing.",
        "5. Subject to local jurisdiction.");
}
