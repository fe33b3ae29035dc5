/*
 * Immutable postal address record; Country defaults to India when omitted.
 */
namespace ProformaGenerator.Core.Models;

public sealed record Address(
    string Line1,
    string Line2,
    string City,
    string State,
    string PostalCode,
    string Country = "India");
