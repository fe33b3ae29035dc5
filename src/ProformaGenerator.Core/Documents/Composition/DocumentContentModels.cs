using System;
using System.Collections.Generic;

namespace ProformaGenerator.Core.Documents.Composition;

/// <summary>
/// Represents a party block on a document.
/// </summary>
public sealed record DocumentPartyModel(
    string Title,
    string Name,
    string AddressText,
    string GstNumber,
    string Phone,
    string Email,
    string? Subtitle = null,
    IReadOnlyList<string>? AddressLines = null)
{
    /// <summary>
    /// Gets address lines suitable for rendering.
    /// </summary>
    public IReadOnlyList<string> ResolvedAddressLines =>
        AddressLines is { Count: > 0 } ? AddressLines : string.IsNullOrWhiteSpace(AddressText)
            ? Array.Empty<string>()
            : new[] { AddressText };
}

/// <summary>
/// Represents one row in the document item table.
/// </summary>
public sealed record DocumentLineItemModel(
    int Index,
    string ItemCode,
    string Description,
    string Unit,
    string HsnCode,
    decimal Quantity,
    decimal Rate,
    decimal GstPercent,
    decimal LineTotal,
    string PhotoPath);

/// <summary>
/// Represents bank transfer details shown on the document.
/// </summary>
public sealed record DocumentBankModel(
    string BankName,
    string AccountName,
    string AccountNumber,
    string IfscCode);

/// <summary>
/// Represents computed totals and charge blocks for a document.
/// </summary>
public sealed record DocumentTotalsModel(
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Freight,
    decimal Insurance,
    decimal OtherCharges,
    decimal ChargeTotal,
    decimal TaxableAmount,
    decimal TaxTotal,
    decimal GrandTotal);
