/*
 * Holds optional terms-and-conditions and notes text for a document; both default to null.
 */
namespace ProformaGenerator.Core.Models;

public sealed record DocumentTerms(
    string? TermsAndConditions = null,
    string? Notes = null
);
