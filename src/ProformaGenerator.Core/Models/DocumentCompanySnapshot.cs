using System;

namespace ProformaGenerator.Core.Models;

/// <summary>
/// Holds the company details a generated document needs, rather than referencing the live
/// CompanyProfile.
/// </summary>
public sealed record DocumentCompanySnapshot(
    string Name,
    Address Address,
    CompanyBranding Branding,
    string? GstNumber = null,
    string? PanNumber = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? Website = null,
    string? BankName = null,
    string? AccountName = null,
    string? AccountNumber = null,
    string? IfscCode = null,
    string? TermsAndConditions = null,
    string? TermsDocumentPath = null
)
{
    /// <summary>
    /// Exposes the company's address under the name CompanyAddress.
    /// </summary>
    public Address CompanyAddress => Address;

    /// <summary>
    /// Captures the current state of the company profile for document generation.
    /// </summary>
    /// <param name="company">The company profile to snapshot.</param>
    /// <returns>The company snapshot; never null.</returns>
    public static DocumentCompanySnapshot From(CompanyProfile company)
    {
        // Fails with ArgumentNullException before any profile field is read.
        ArgumentNullException.ThrowIfNull(company);

        // Arguments are positional and follow the record's parameter order. Most are strings, so
        // swapping two neighbours still compiles and silently puts values in the wrong fields.
        return new DocumentCompanySnapshot(
            company.Name,
            company.Address,
            company.Branding,
            company.GstNumber,
            company.PanNumber,
            company.PhoneNumber,
            company.Email,
            company.Website,
            company.BankName,
            company.AccountName,
            company.AccountNumber,
            company.IfscCode,
            company.TermsAndConditions,
            company.TermsDocumentPath);
    }

    /// <summary>
    /// Converts the snapshot back into a full company profile.
    /// </summary>
    /// <returns>A reconstructed company profile; never null.</returns>
    public CompanyProfile ToCompanyProfile()
    {
        // Branding is flattened here: LogoPath, QrCodePath and SignaturePath fill separate
        // positional slots. Keep this order in line with CompanyProfile's constructor.
        return new CompanyProfile(
            Name,
            Address,
            Branding.LogoPath,
            GstNumber,
            PanNumber,
            PhoneNumber,
            Email,
            Website,
            BankName,
            AccountName,
            AccountNumber,
            IfscCode,
            Branding.QrCodePath,
            Branding.SignaturePath,
            TermsAndConditions,
            TermsDocumentPath);
    }
}
