/*
 * Immutable seller details, where only Name and Address are required and every other field
 * defaults to null.
 */
namespace ProformaGenerator.Core.Models;

public sealed record CompanyProfile(
    string Name,
    Address Address,
    string? LogoPath = null,
    string? GstNumber = null,
    string? PanNumber = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Website = null,
    string? BankName = null,
    string? AccountName = null,
    string? AccountNumber = null,
    string? IfscCode = null,
    string? QrCodePath = null,
    string? SignaturePath = null,
    string? TermsAndConditions = null,
    string? TermsDocumentPath = null)
{
    /// <summary>
    /// Builds a new CompanyBranding on each read from LogoPath, QrCodePath and SignaturePath.
    /// </summary>
    public CompanyBranding Branding => new(LogoPath, QrCodePath, SignaturePath);

    /// <summary>
    /// Returns the same Address value under a second name.
    /// </summary>
    public Address CompanyAddress => Address;
}
