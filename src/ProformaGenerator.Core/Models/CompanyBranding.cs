namespace ProformaGenerator.Core.Models;

/// <summary>
/// Branding assets sourced from settings for consistent invoice styling.
/// </summary>
public sealed record CompanyBranding(
    string? LogoPath = null,
    string? QrCodePath = null,
    string? SignaturePath = null);
