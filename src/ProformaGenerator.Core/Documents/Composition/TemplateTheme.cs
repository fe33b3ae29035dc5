/*
 * Defines an immutable set of layout values and section switches for proforma documents, plus four
 * fixed presets of it. TemplateThemes builds each preset once as a static property. For maps a
 * ProformaTemplateKind to one of those shared instances, so every request for the same kind gets
 * the same object. The presets differ in margins, font size, spacing, line-item style and which
 * sections are switched on.
 */
namespace ProformaGenerator.Core.Documents.Composition;

/// <summary>
/// As a positional record its properties are init-only and equality compares every value. A caller
/// who needs a variant can use a with-expression and leave the shared presets untouched. In each of
/// the four presets exactly one of ShowBankDetailsInHeader and ShowStandaloneBankSection is true.
/// </summary>
public sealed record TemplateTheme(
    ProformaTemplateKind Kind,
    string DisplayName,
    TemplateLayoutStyle LayoutStyle,
    ProformaTemplatePalette Palette,
    float PageMargin,
    float DefaultFontSize,
    float SectionSpacing,
    float LogoHeight,
    float SignatureHeight,
    LineItemPresentation LineItemsStyle,
    bool ShowCenteredDocumentTitle,
    bool ShowBankDetailsInHeader,
    bool ShowStandaloneBankSection,
    bool ShowExportMetadata,
    bool ShowGstBreakup,
    bool ShowAcceptanceBlocks,
    bool ShowNotes,
    bool ShowTerms,
    bool ShowSignatures,
    bool ShowPageNumbers,
    string FooterMessage);

public static class TemplateThemes
{
    /// <summary>
    /// A get-only property with an initializer is built once when the class initialises, then
    /// returns the same instance on every read.
    /// </summary>
    public static TemplateTheme Classic { get; } = new(
        ProformaTemplateKind.Classic,
        "Classic",
        TemplateLayoutStyle.TraditionalGrid,
        ProformaTemplatePalettes.Classic,
        PageMargin: 36,
        DefaultFontSize: 9,
        SectionSpacing: 10,
        LogoHeight: 48,
        SignatureHeight: 42,
        LineItemsStyle: LineItemPresentation.FullGrid,
        ShowCenteredDocumentTitle: true,
        ShowBankDetailsInHeader: true,
        ShowStandaloneBankSection: false,
        ShowExportMetadata: false,
        ShowGstBreakup: true,
        ShowAcceptanceBlocks: true,
        ShowNotes: true,
        ShowTerms: true,
        ShowSignatures: true,
        ShowPageNumbers: true,
        FooterMessage: "Thank you for your business.");

    public static TemplateTheme Corporate { get; } = new(
        ProformaTemplateKind.Corporate,
        "Corporate",
        TemplateLayoutStyle.FormalHeader,
        ProformaTemplatePalettes.Corporate,
        PageMargin: 36,
        DefaultFontSize: 9,
        SectionSpacing: 10,
        LogoHeight: 44,
        SignatureHeight: 40,
        LineItemsStyle: LineItemPresentation.FullGrid,
        ShowCenteredDocumentTitle: true,
        ShowBankDetailsInHeader: true,
        ShowStandaloneBankSection: false,
        ShowExportMetadata: false,
        ShowGstBreakup: true,
        ShowAcceptanceBlocks: true,
        ShowNotes: true,
        ShowTerms: true,
        ShowSignatures: true,
        ShowPageNumbers: true,
        FooterMessage: "This document is computer generated and valid without signature.");

    /// <summary>
    /// Modern is the only preset with a 42 margin against 36, a 9.5 font, 14 spacing and Compact
    /// line items, and the only one that shows bank details in their own section instead of the
    /// header.
    /// </summary>
    public static TemplateTheme Modern { get; } = new(
        ProformaTemplateKind.Modern,
        "Modern",
        TemplateLayoutStyle.AiryTypography,
        ProformaTemplatePalettes.Modern,
        PageMargin: 42,
        DefaultFontSize: 9.5f,
        SectionSpacing: 14,
        LogoHeight: 40,
        SignatureHeight: 36,
        LineItemsStyle: LineItemPresentation.Compact,
        ShowCenteredDocumentTitle: false,
        ShowBankDetailsInHeader: false,
        ShowStandaloneBankSection: true,
        ShowExportMetadata: true,
        ShowGstBreakup: true,
        ShowAcceptanceBlocks: false,
        ShowNotes: true,
        ShowTerms: true,
        ShowSignatures: true,
        ShowPageNumbers: true,
        FooterMessage: "");

    /// <summary>
    /// Only Export and Modern turn on ShowExportMetadata, and both turn off acceptance blocks.
    /// Export keeps the header bank details and the full grid.
    /// </summary>
    public static TemplateTheme Export { get; } = new(
        ProformaTemplateKind.Export,
        "Export",
        TemplateLayoutStyle.International,
        ProformaTemplatePalettes.Export,
        PageMargin: 36,
        DefaultFontSize: 9,
        SectionSpacing: 10,
        LogoHeight: 44,
        SignatureHeight: 36,
        LineItemsStyle: LineItemPresentation.FullGrid,
        ShowCenteredDocumentTitle: true,
        ShowBankDetailsInHeader: true,
        ShowStandaloneBankSection: false,
        ShowExportMetadata: true,
        ShowGstBreakup: true,
        ShowAcceptanceBlocks: false,
        ShowNotes: true,
        ShowTerms: true,
        ShowSignatures: true,
        ShowPageNumbers: true,
        FooterMessage: "For customs, shipping, and remittance purposes.");

    /// <summary>
    /// Any kind without its own arm falls through to Classic, including Classic itself and
    /// out-of-range casts. For example, (ProformaTemplateKind)7 returns Classic instead of
    /// throwing.
    /// </summary>
    public static TemplateTheme For(ProformaTemplateKind kind) => kind switch
    {
        ProformaTemplateKind.Corporate => Corporate,
        ProformaTemplateKind.Modern => Modern,
        ProformaTemplateKind.Export => Export,
        _ => Classic,
    };
}

/// <summary>
/// FullGrid is used by Classic, Corporate and Export; Compact is used only by Modern.
/// </summary>
public enum LineItemPresentation
{
    FullGrid,
    Compact,
}

/// <summary>
/// Each layout style is used by exactly one preset.
/// </summary>
public enum TemplateLayoutStyle
{
    TraditionalGrid,
    AiryTypography,
    FormalHeader,
    International,
}
