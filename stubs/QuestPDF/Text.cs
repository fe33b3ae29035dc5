// Stand-in for QuestPDF: text spans laid out in lines, wrapped at word boundaries within the available width.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal enum PageField
{
    None,
    Current,
    Total
}

internal sealed class TextSpan
{
    internal string Text { get; init; } = string.Empty;

    internal PageField Field { get; init; }

    internal TextStyle Style { get; set; } = new();
}

internal sealed partial class TextNode : Node
{
    private float _cachedWidth = float.NaN;
    private List<TextLine> _cachedLines = [];

    internal List<TextSpan> Spans { get; } = [];

    internal TextStyle Style { get; set; } = new();

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        var lines = Layout(context, width);
        var textHeight = lines.Sum(line => line.Height);
        // A text block is placed whole or not at all, so text taller than the remaining space
        // moves entirely to the next page; QuestPDF can split a text block between pages line by
        // line.
        return textHeight > height + Slack ? Plan.Nothing : new Plan(Fit.Full, lines.Max(line => line.Width), textHeight);
    }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        foreach (var line in Layout(context, width))
        {
            foreach (var run in line.Runs)
            {
                context.Graphics.DrawString(run.Text, run.Font, run.Brush, x + run.X, y + line.Baseline);
            }

            y += line.Height;
        }

        return true;
    }

    private List<TextLine> Layout(RenderContext context, float width)
    {
        if (width == _cachedWidth)
        {
            return _cachedLines;
        }

        var lines = new List<TextLine> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Or(Style).Or(context.PageStyle);
            var font = context.Font(style);
            var brush = new XSolidBrush(RenderContext.ParseColor(style.Color ?? "#000000"));
            var lineHeight = (float)font.Size * (style.Height ?? 1.2f);
            var ascent = (float)(font.GetHeight() * font.CellAscent / font.CellSpace);
            var text = span.Field switch
            {
                PageField.Current => context.PageNumber.ToString(),
                PageField.Total => context.TotalPages.ToString(),
                _ => span.Text
            };

            foreach (var token in Tokens().Matches(text).Select(match => match.Value))
            {
                var line = lines[^1];
                line.Height = Math.Max(line.Height, lineHeight);
                if (token == "\n")
                {
                    lines.Add(new TextLine());
                    continue;
                }

                var tokenWidth = Width(token);
                if (token[0] == ' ')
                {
                    if (line.Runs.Count > 0)
                    {
                        line.PendingSpace += tokenWidth;
                        line.PendingText += token;
                    }

                    continue;
                }

                if (line.Runs.Count > 0 && line.Width + line.PendingSpace + tokenWidth > width + Slack)
                {
                    lines.Add(line = new TextLine { Height = lineHeight });
                }

                // A word wider than the whole line is broken between characters.
                var rest = token;
                while (line.Runs.Count == 0 && tokenWidth > width + Slack && rest.Length > 1)
                {
                    var length = rest.Length - 1;
                    while (length > 1 && Width(rest[..length]) > width + Slack)
                    {
                        length--;
                    }

                    line.Add(rest[..length], Width(rest[..length]), font, brush, ascent, lineHeight);
                    lines.Add(line = new TextLine { Height = lineHeight });
                    rest = rest[length..];
                    tokenWidth = Width(rest);
                }

                line.Add(rest, tokenWidth, font, brush, ascent, lineHeight);
            }

            float Width(string value) => (float)context.Graphics.MeasureString(value, font).Width;
        }

        if (Spans.All(span => span.Field == PageField.None))
        {
            _cachedWidth = width;
            _cachedLines = lines;
        }

        return lines;
    }

    [GeneratedRegex(@"\n| +|[^ \n]+")]
    private static partial Regex Tokens();

    private sealed class TextLine
    {
        internal List<(string Text, float X, XFont Font, XBrush Brush)> Runs { get; } = [];

        internal float Width { get; private set; }

        internal float Height { get; set; }

        internal float Baseline { get; private set; }

        internal float PendingSpace { get; set; }

        internal string PendingText { get; set; } = string.Empty;

        internal void Add(string text, float width, XFont font, XBrush brush, float ascent, float lineHeight)
        {
            // Words in the same font and colour share one run, so the spaces between them are written too.
            if (Runs.Count > 0 && Runs[^1].Font == font && Runs[^1].Brush == brush)
            {
                Runs[^1] = Runs[^1] with { Text = Runs[^1].Text + PendingText + text };
            }
            else
            {
                Runs.Add((text, Width + PendingSpace, font, brush));
            }

            Width += PendingSpace + width;
            PendingSpace = 0;
            PendingText = string.Empty;
            Height = Math.Max(Height, lineHeight);
            Baseline = Math.Max(Baseline, (lineHeight - (float)font.GetHeight()) / 2 + ascent);
        }
    }
}
