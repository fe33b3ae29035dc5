/*
 * Holds four fixed colour palettes as hex RGB strings, each exposed as a static property. Each
 * property is initialised once and returns the same record instance on every access.
 */
namespace ProformaGenerator.Core.Documents;

/// <summary>
/// Every member is a "#RRGGBB" string naming the colour for one visual role.
/// </summary>
public sealed record ProformaTemplatePalette(
    string Primary,
    string PrimaryDark,
    string Border,
    string MutedText,
    string HeaderText,
    string TableHeaderBackground,
    string TableHeaderText,
    string AccentBackground,
    string Watermark);

public static class ProformaTemplatePalettes
{
    /// <summary>
    /// Here Primary, HeaderText and TableHeaderBackground share one blue, with white table header
    /// text.
    /// </summary>
    public static ProformaTemplatePalette Classic { get; } = new(
        Primary: "#1A4A8D",
        PrimaryDark: "#123764",
        Border: "#C5CED8",
        MutedText: "#5B6470",
        HeaderText: "#1A4A8D",
        TableHeaderBackground: "#1A4A8D",
        TableHeaderText: "#FFFFFF",
        AccentBackground: "#E8EEF7",
        Watermark: "#E6EBF2");

    /// <summary>
    /// Uses a single dark tone for Primary, HeaderText and table header background, with near-white
    /// header text.
    /// </summary>
    public static ProformaTemplatePalette Corporate { get; } = new(
        Primary: "#0F172A",
        PrimaryDark: "#020617",
        Border: "#CBD5E1",
        MutedText: "#475569",
        HeaderText: "#0F172A",
        TableHeaderBackground: "#0F172A",
        TableHeaderText: "#F8FAFC",
        AccentBackground: "#F1F5F9",
        Watermark: "#E2E8F0");

    /// <summary>
    /// Unlike the others, HeaderText here differs from Primary, pairing a dark heading colour with
    /// a light-blue primary.
    /// </summary>
    public static ProformaTemplatePalette Modern { get; } = new(
        Primary: "#0EA5E9",
        PrimaryDark: "#0284C7",
        Border: "#D8E0EE",
        MutedText: "#64748B",
        HeaderText: "#0F172A",
        TableHeaderBackground: "#0EA5E9",
        TableHeaderText: "#FFFFFF",
        AccentBackground: "#F0F9FF",
        Watermark: "#E0F2FE");

    /// <summary>
    /// Uses slate tones, with a darker shade for HeaderText than for Primary.
    /// </summary>
    public static ProformaTemplatePalette Export { get; } = new(
        Primary: "#334155",
        PrimaryDark: "#1E293B",
        Border: "#94A3B8",
        MutedText: "#475569",
        HeaderText: "#1E293B",
        TableHeaderBackground: "#334155",
        TableHeaderText: "#FFFFFF",
        AccentBackground: "#F8FAFC",
        Watermark: "#E2E8F0");
}
