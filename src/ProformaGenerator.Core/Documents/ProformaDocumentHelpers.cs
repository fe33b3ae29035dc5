/*
 * Helpers for laying out proforma PDFs with QuestPDF. They work out per-line values from a print
 * request: HSN codes, discount percentages, product photo paths, addresses and terms text. They
 * also pass whole-page or line-item-table rendering to InvoiceDocumentComposer after overriding
 * parts of a template theme. Product lookups go through the request's ProductsByCode dictionary,
 * so that dictionary's key comparison decides how item codes match.
 */
using System.IO;
using ProformaGenerator.Core.Documents.Composition;
using ProformaGenerator.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ProformaGenerator.Core.Documents;

public static class ProformaDocumentHelpers
{
    public const float ProductPhotoColumnWidth = 34f;
    public const float ProductPhotoBoxWidth = 30f;
    public const float ProductPhotoBoxHeight = 30f;

    /// <summary>
    /// Uses the HSN code on the line itself (trimmed), then the catalogue product's code
    /// (untrimmed), and falls back to a dash so the printed cell is never blank.
    /// </summary>
    public static string ResolveHsnCode(ProformaPrintRequest request, InvoiceLineItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.HsnCode))
        {
            return item.HsnCode.Trim();
        }

        return request.ProductsByCode.TryGetValue(item.ItemCode, out var product) && !string.IsNullOrWhiteSpace(product.HsnCode)
            ? product.HsnCode
            : "—";
    }

    /// <summary>
    /// Finds the first invoice line whose item code matches, ignoring case, and hands it to the
    /// line overload. With no matching line it applies the same product-then-dash fallback
    /// directly.
    /// </summary>
    public static string ResolveHsnCode(ProformaPrintRequest request, string itemCode)
    {
        var line = request.Invoice.Items.FirstOrDefault(
            item => string.Equals(item.ItemCode, itemCode, StringComparison.OrdinalIgnoreCase));

        return line is not null
            ? ResolveHsnCode(request, line)
            : request.ProductsByCode.TryGetValue(itemCode, out var product) && !string.IsNullOrWhiteSpace(product.HsnCode)
                ? product.HsnCode
                : "—";
    }

    /// <summary>
    /// Succeeds only when the item code is in ProductsByCode and that product's PhotoPath names an
    /// existing file; fullPath stays empty on every failure.
    /// </summary>
    public static bool TryGetProductPhotoPath(
        ProformaPrintRequest request,
        string itemCode,
        out string fullPath)
    {
        fullPath = string.Empty;
        return request.ProductsByCode.TryGetValue(itemCode, out var product)
            && TryGetImagePath(product.PhotoPath, out fullPath);
    }

    public static void ComposeProductPhoto(
        IContainer container,
        ProformaPrintRequest request,
        string itemCode)
    {
        // The fixed 30x30 box is laid out even when no photo is found, so rows with and without
        // images get the same cell size.
        container
            .AlignCenter()
            .AlignMiddle()
            .Width(ProductPhotoBoxWidth)
            .Height(ProductPhotoBoxHeight)
            .Element(box =>
            {
                if (TryGetProductPhotoPath(request, itemCode, out var photoPath))
                {
                    box.Image(photoPath).FitArea();
                }
            });
    }

    /// <summary>
    /// Share of gross taken off as discount, rounded to two places: a discount of 50 on a gross of
    /// 200 gives 25.00. A zero or negative gross returns 0 instead of dividing by zero.
    /// </summary>
    public static decimal DiscountPercent(InvoiceLineItem item)
    {
        return item.GrossAmount <= 0
            ? 0m
            : decimal.Round(item.DiscountAmount / item.GrossAmount * 100m, 2);
    }

    public static string FormatAddress(Address address)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(address.Line1))
        {
            parts.Add(address.Line1.Trim());
        }

        if (!string.IsNullOrWhiteSpace(address.Line2))
        {
            parts.Add(address.Line2.Trim());
        }

        if (!string.IsNullOrWhiteSpace(address.City) || !string.IsNullOrWhiteSpace(address.State))
        {
            var postal = string.IsNullOrWhiteSpace(address.PostalCode)
                ? string.Empty
                : " " + address.PostalCode.Trim();
            // A null City or State concatenates as empty text, and the trims remove leftover
            // separators. For example, City "Pune" with blank State and PostalCode gives "Pune, ",
            // then "Pune,", then "Pune".
            parts.Add((address.City?.Trim() + ", " + address.State?.Trim() + postal).Trim().Trim(','));
        }

        if (!string.IsNullOrWhiteSpace(address.Country))
        {
            parts.Add(address.Country.Trim());
        }

        return string.Join(", ", parts);
    }

    public static void ComposePage(
        ProformaPrintRequest request,
        ProformaTemplatePalette palette,
        bool showWatermark,
        bool showGstBreakup,
        bool showAcceptanceBlocks,
        string footerMessage,
        IDocumentContainer container)
    {
        // The with expression copies the template's base theme and overrides only the caller's
        // palette and flags; signatures are shown exactly when acceptance blocks are.
        var theme = TemplateThemes.For(request.Options.Template) with
        {
            Palette = palette,
            ShowGstBreakup = showGstBreakup,
            ShowAcceptanceBlocks = showAcceptanceBlocks,
            ShowSignatures = showAcceptanceBlocks,
            FooterMessage = footerMessage
        };

        InvoiceDocumentComposer.Compose(
            InvoiceDocumentModel.FromRequest(request),
            theme,
            container);
    }

    public static void ComposeLineItemsTable(
        IContainer container,
        ProformaPrintRequest request,
        ProformaTemplatePalette palette)
    {
        // Only the palette is overridden, so the table keeps every other setting of the base
        // theme.
        var theme = TemplateThemes.For(request.Options.Template) with
        {
            Palette = palette
        };

        InvoiceDocumentComposer.ComposeLineItems(
            container,
            InvoiceDocumentModel.FromRequest(request),
            theme);
    }

    public static void ComposeSingleLineText(
        TextDescriptor text,
        string value,
        float fontSize,
        bool semiBold = false)
    {
        var span = text.Span(value).FontSize(fontSize);
        if (semiBold)
        {
            span.SemiBold();
        }
    }

    /// <summary>
    /// Invoice-level terms win when not blank; otherwise the company's terms are used, and a null
    /// company value yields an empty string.
    /// </summary>
    public static string ResolveTermsText(ProformaPrintRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Invoice.TermsAndConditions))
        {
            return request.Invoice.TermsAndConditions.Trim();
        }

        return request.Invoice.Company.TermsAndConditions?.Trim() ?? string.Empty;
    }

    private static bool TryGetImagePath(string? path, out string fullPath)
    {
        fullPath = string.Empty;
        // File.Exists resolves a relative path against the current working directory, and
        // GetFullPath then makes it absolute so later use no longer depends on that directory.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        fullPath = Path.GetFullPath(path);
        return true;
    }
}
