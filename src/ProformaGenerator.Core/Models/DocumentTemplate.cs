/*
 * Holds a named, reusable set of invoice line items together with freight, insurance, other
 * charges, currency, notes and terms. Create builds a new template with a fresh Id and sets both
 * timestamps to the same instant. WithUpdatedContent copies an existing template, keeping its Id
 * and CreatedAtUtc. Both apply the same validation and the same trimming of text fields.
 */
using System.Linq;

namespace ProformaGenerator.Core.Models;

public sealed record DocumentTemplate(
    Guid Id,
    string Name,
    IReadOnlyList<InvoiceLineItem> Items,
    string? Description = null,
    decimal Freight = 0m,
    decimal Insurance = 0m,
    decimal OtherCharges = 0m,
    string CurrencyCode = "INR",
    string? Notes = null,
    string? TermsAndConditions = null,
    DateTimeOffset? CreatedAtUtc = null,
    DateTimeOffset? UpdatedAtUtc = null)
{
    public int LineCount => Items.Count;

    /// <summary>
    /// Adds each line's LineTotal, which is the taxable amount plus tax, and then adds the three
    /// charges untaxed; for example, line totals of 118 and 59 with freight 10 give 187.
    /// </summary>
    public decimal EstimatedTotal => Items.Sum(item => item.LineTotal) + Freight + Insurance + OtherCharges;

    public static DocumentTemplate Create(
        string name,
        IReadOnlyList<InvoiceLineItem> items,
        string? description = null,
        decimal freight = 0m,
        decimal insurance = 0m,
        decimal otherCharges = 0m,
        string currencyCode = "INR",
        string? notes = null,
        string? termsAndConditions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(items);

        // Create and WithUpdatedContent both reject an empty list, after the null checks above.
        if (items.Count == 0)
        {
            throw new ArgumentException("A template must include at least one line item.", nameof(items));
        }

        // A single reading is shared so that CreatedAtUtc and UpdatedAtUtc are identical on a new
        // template.
        var timestamp = DateTimeOffset.UtcNow;
        // ToArray copies the caller's list, so later changes to that list do not reach the
        // template. Blank optional text becomes null. A blank currency falls back to INR, and any
        // other value is trimmed and upper-cased, so " usd " becomes "USD".
        return new DocumentTemplate(
            Guid.NewGuid(),
            name.Trim(),
            items.ToArray(),
            string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            freight,
            insurance,
            otherCharges,
            string.IsNullOrWhiteSpace(currencyCode) ? "INR" : currencyCode.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            string.IsNullOrWhiteSpace(termsAndConditions) ? null : termsAndConditions.Trim(),
            timestamp,
            timestamp);
    }

    public DocumentTemplate WithUpdatedContent(
        string name,
        IReadOnlyList<InvoiceLineItem> items,
        string? description = null,
        decimal freight = 0m,
        decimal insurance = 0m,
        decimal otherCharges = 0m,
        string currencyCode = "INR",
        string? notes = null,
        string? termsAndConditions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(items);

        if (items.Count == 0)
        {
            throw new ArgumentException("A template must include at least one line item.", nameof(items));
        }

        // The with-expression carries Id and CreatedAtUtc over unchanged. It replaces every
        // content field and refreshes only UpdatedAtUtc, using the same normalization as Create.
        return this with
        {
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Items = items.ToArray(),
            Freight = freight,
            Insurance = insurance,
            OtherCharges = otherCharges,
            CurrencyCode = string.IsNullOrWhiteSpace(currencyCode) ? "INR" : currencyCode.Trim().ToUpperInvariant(),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            TermsAndConditions = string.IsNullOrWhiteSpace(termsAndConditions) ? null : termsAndConditions.Trim(),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }
}
