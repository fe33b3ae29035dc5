// Stand-in for QuestPDF: composes the document's pages and writes them as PDF through PdfSharpCore.
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;

namespace QuestPDF.Drawing;

internal sealed class DocumentContainer : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = [];
}

internal sealed class RenderContext
{
    // Arial where it is installed (Windows); otherwise the DejaVu fonts that PdfSharpCore finds on Linux.
    private static readonly string FontFamily = new[] { "Arial", "DejaVu Sans Condensed", "DejaVu Sans" }
        .FirstOrDefault(name => new XFont(name, 10).FontFamily.Name == name) ?? "Arial";

    private readonly Dictionary<(float, bool, bool), XFont> _fonts = [];

    internal XGraphics Graphics { get; set; } = null!;

    internal TextStyle PageStyle { get; set; } = new();

    internal int PageNumber { get; set; }

    internal int TotalPages { get; init; }

    // Set when nothing fits on an empty page: the first item is then drawn anyway, clipped to the page.
    internal bool Force { get; set; }

    /// <summary>
    /// Any alpha digits in an eight-digit colour are dropped here, because only the lowest 24 bits
    /// are kept and the result is always opaque; QuestPDF keeps the alpha channel of such colours.
    /// </summary>
    internal static XColor ParseColor(string color)
    {
        var value = Convert.ToInt32(color.TrimStart('#'), 16);
        return XColor.FromArgb((value >> 16) & 255, (value >> 8) & 255, value & 255);
    }

    /// <summary>
    /// Fonts are keyed only by size, bold and italic, and all text is drawn in the one family
    /// picked above, whereas QuestPDF lets a text style choose its font family.
    /// </summary>
    internal XFont Font(TextStyle style)
    {
        var key = (style.Size ?? 12, style.IsBold ?? false, style.IsItalic ?? false);
        if (!_fonts.TryGetValue(key, out var font))
        {
            var fontStyle = (key.Item2 ? XFontStyle.Bold : XFontStyle.Regular) | (key.Item3 ? XFontStyle.Italic : XFontStyle.Regular);
            _fonts[key] = font = new XFont(FontFamily, key.Item1, fontStyle);
        }

        return font;
    }
}

internal static class DocumentRenderer
{
    static DocumentRenderer()
    {
        ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
    }

    // The document is laid out twice: the first pass counts the pages that TotalPages() prints.
    internal static byte[] GeneratePdf(IDocument document)
    {
        int totalPages;
        using (var draft = Render(document, 0))
        {
            totalPages = draft.PageCount;
        }

        using var pdf = Render(document, totalPages);
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    private static PdfDocument Render(IDocument document, int totalPages)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        var metadata = document.GetMetadata();
        var pdf = new PdfDocument();
        pdf.Info.Title = metadata.Title ?? string.Empty;
        pdf.Info.Author = metadata.Author ?? string.Empty;
        pdf.Info.Subject = metadata.Subject ?? string.Empty;
        var context = new RenderContext { TotalPages = totalPages };
        foreach (var page in container.Pages)
        {
            bool done;
            do
            {
                var pdfPage = pdf.AddPage();
                pdfPage.Width = page.PageSize.Width;
                pdfPage.Height = page.PageSize.Height;
                using var graphics = XGraphics.FromPdfPage(pdfPage);
                context.Graphics = graphics;
                context.PageNumber = pdf.PageCount;
                context.PageStyle = page.Style;
                var margin = page.PageMargin;
                var width = page.PageSize.Width - 2 * margin;
                var height = page.PageSize.Height - 2 * margin;
                var header = page.HeaderSlot.Measure(context, width, height).Height;
                var footer = page.FooterSlot.Measure(context, width, height).Height;
                page.HeaderSlot.Draw(context, margin, margin, width, header);
                page.FooterSlot.Draw(context, margin, margin + height - footer, width, footer);
                var top = margin + header;
                var contentHeight = height - header - footer;
                // When the content cannot fit even on a fresh page, this stub draws it clipped and
                // moves on, while QuestPDF stops with a layout exception instead.
                context.Force = page.ContentSlot.Measure(context, width, contentHeight).Fit == Fit.None;
                graphics.Save();
                graphics.IntersectClip(new XRect(margin, top, width, contentHeight));
                done = page.ContentSlot.Draw(context, margin, top, width, contentHeight);
                graphics.Restore();
            }
            while (!done);
        }

        return pdf;
    }
}
