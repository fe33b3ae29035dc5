// Stand-in for QuestPDF: the layout nodes; each measures itself, then draws what fits on the page and keeps its place.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal enum Fit
{
    None,
    Partial,
    Full
}

internal readonly record struct Plan(Fit Fit, float Width, float Height)
{
    internal static Plan Nothing => new(Fit.None, 0, 0);

    internal static Plan Empty => new(Fit.Full, 0, 0);
}

internal abstract class Node
{
    protected const float Slack = 0.01f;

    internal abstract Plan Measure(RenderContext context, float width, float height);

    // Draws what fits into the box and returns true once the node has been drawn completely.
    internal abstract bool Draw(RenderContext context, float x, float y, float width, float height);
}

internal class Container : Node, IContainer
{
    internal Node? Child { get; set; }

    internal override Plan Measure(RenderContext context, float width, float height) =>
        Child?.Measure(context, width, height) ?? Plan.Empty;

    internal override bool Draw(RenderContext context, float x, float y, float width, float height) =>
        Child?.Draw(context, x, y, width, height) ?? true;
}

/// <summary>
/// Cells here carry only a column span and are placed left to right by Place; QuestPDF table cells
/// can also take a row span and an explicit row and column.
/// </summary>
internal sealed class TableCell : Container
{
    internal int Span { get; set; } = 1;
}

internal sealed class PaddingNode : Container
{
    internal float Left { get; init; }

    internal float Top { get; init; }

    internal float Right { get; init; }

    internal float Bottom { get; init; }

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        var plan = base.Measure(context, width - Left - Right, height - Top - Bottom);
        return plan.Fit == Fit.None || plan.Height + Top + Bottom > height + Slack
            ? Plan.Nothing
            : plan with { Width = plan.Width + Left + Right, Height = plan.Height + Top + Bottom };
    }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height) =>
        base.Draw(context, x + Left, y + Top, width - Left - Right, height - Top - Bottom);
}

internal sealed class BoxNode : Container
{
    internal string? Fill { get; init; }

    internal string Color { get; set; } = "#000000";

    internal float Left { get; init; }

    internal float Top { get; init; }

    internal float Right { get; init; }

    internal float Bottom { get; init; }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        var graphics = context.Graphics;
        if (Fill is not null)
        {
            graphics.DrawRectangle(new XSolidBrush(RenderContext.ParseColor(Fill)), x, y, width, height);
        }

        var done = base.Draw(context, x, y, width, height);
        var color = RenderContext.ParseColor(Color);
        DrawEdge(Top, x, y, x + width, y);
        DrawEdge(Bottom, x, y + height, x + width, y + height);
        DrawEdge(Left, x, y, x, y + height);
        DrawEdge(Right, x + width, y, x + width, y + height);
        return done;

        void DrawEdge(float thickness, float x1, float y1, float x2, float y2)
        {
            if (thickness > 0)
            {
                graphics.DrawLine(new XPen(color, thickness), x1, y1, x2, y2);
            }
        }
    }
}

internal sealed class AlignNode : Container
{
    internal float? Horizontal { get; init; }

    internal float? Vertical { get; init; }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        var plan = Measure(context, width, height);
        var childWidth = Horizontal is null || plan.Fit == Fit.None ? width : Math.Min(plan.Width, width);
        var childHeight = Vertical is null || plan.Fit == Fit.None ? height : Math.Min(plan.Height, height);
        return base.Draw(
            context,
            x + (width - childWidth) * (Horizontal ?? 0),
            y + (height - childHeight) * (Vertical ?? 0),
            childWidth,
            childHeight);
    }
}

internal sealed class SizeNode : Container
{
    internal float? Width { get; init; }

    internal float? Height { get; init; }

    internal float? MaxWidth { get; init; }

    internal float? MinHeight { get; init; }

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        var plan = base.Measure(context, ChildWidth(width), Height ?? height);
        var planHeight = Height ?? Math.Max(plan.Height, MinHeight ?? 0);
        return plan.Fit == Fit.None || planHeight > height + Slack
            ? Plan.Nothing
            : new Plan(plan.Fit, Width ?? plan.Width, planHeight);
    }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height) =>
        base.Draw(context, x, y, ChildWidth(width), Height ?? height);

    private float ChildWidth(float width) => Math.Min(Width ?? width, MaxWidth ?? width);
}

internal enum PagingKind
{
    ShowOnce,
    SkipOnce,
    ShowEntire,
    EnsureSpace
}

internal sealed class PagingNode(PagingKind kind, float minHeight = 0) : Container
{
    private bool _done;

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        if (kind == PagingKind.ShowOnce && _done || kind == PagingKind.SkipOnce && !_done)
        {
            return Plan.Empty;
        }

        var plan = base.Measure(context, width, height);
        var wrap = plan.Fit == Fit.Partial
            && (kind == PagingKind.ShowEntire || kind == PagingKind.EnsureSpace && height < minHeight);
        return wrap ? Plan.Nothing : plan;
    }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        if (kind == PagingKind.ShowOnce && _done || kind == PagingKind.SkipOnce && !_done)
        {
            _done = true;
            return true;
        }

        var done = base.Draw(context, x, y, width, height);
        _done |= kind == PagingKind.ShowOnce && done;
        return done;
    }
}

internal sealed class LineNode(float thickness) : Node
{
    internal string Color { get; set; } = "#000000";

    internal override Plan Measure(RenderContext context, float width, float height) =>
        thickness > height + Slack ? Plan.Nothing : new Plan(Fit.Full, width, thickness);

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        var middle = y + thickness / 2;
        context.Graphics.DrawLine(new XPen(RenderContext.ParseColor(Color), thickness), x, middle, x + width, middle);
        return true;
    }
}

internal sealed class ImageNode(string path) : Node
{
    private readonly XImage _image = XImage.FromFile(path);

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        var scale = Math.Min(width / _image.PixelWidth, height / _image.PixelHeight);
        return new Plan(Fit.Full, _image.PixelWidth * scale, _image.PixelHeight * scale);
    }

    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        var plan = Measure(context, width, height);
        context.Graphics.DrawImage(_image, x, y, plan.Width, plan.Height);
        return true;
    }
}

internal sealed class ColumnNode : Node
{
    private int _index;

    internal List<Container> Items { get; } = [];

    internal float Spacing { get; set; }

    internal override Plan Measure(RenderContext context, float width, float height) =>
        Layout(context, 0, 0, width, height, draw: false);

    internal override bool Draw(RenderContext context, float x, float y, float width, float height) =>
        Layout(context, x, y, width, height, draw: true).Fit == Fit.Full;

    // Lays out the items not yet drawn, one under another; a page break falls between items.
    private Plan Layout(RenderContext context, float x, float y, float width, float height, bool draw)
    {
        float used = 0, widest = 0;
        for (var index = _index; index < Items.Count; index++)
        {
            var gap = used > 0 ? Spacing : 0;
            var plan = Items[index].Measure(context, width, height - used - gap);
            if (plan.Fit == Fit.None)
            {
                if (!draw || !context.Force || used > 0)
                {
                    return used > 0 ? new Plan(Fit.Partial, widest, used) : Plan.Nothing;
                }

                plan = new Plan(Fit.Partial, width, height - used - gap);
            }

            if (draw)
            {
                var done = Items[index].Draw(context, x, y + used + gap, width, plan.Height);
                context.Force &= plan.Height <= 0;
                _index = done ? index + 1 : index;
                plan = plan with { Fit = done ? Fit.Full : Fit.Partial };
            }

            used += plan.Height > 0 ? gap + plan.Height : 0;
            widest = Math.Max(widest, plan.Width);
            if (plan.Fit == Fit.Partial)
            {
                return new Plan(Fit.Partial, widest, used);
            }
        }

        _index = draw ? 0 : _index;
        return new Plan(Fit.Full, widest, used);
    }
}

internal enum RowItemKind
{
    Constant,
    Relative,
    Auto
}

internal sealed class RowNode : Node
{
    internal List<(RowItemKind Kind, float Size, Container Item)> Items { get; } = [];

    internal override Plan Measure(RenderContext context, float width, float height)
    {
        var widths = Widths(context, width);
        var rowHeight = RowHeight(context, widths);
        var rowWidth = Items.Any(item => item.Kind == RowItemKind.Relative) ? width : widths.Sum();
        return rowHeight > height + Slack ? Plan.Nothing : new Plan(Fit.Full, rowWidth, rowHeight);
    }

    // A row is never split: every item is drawn whole and stretched to the row's height.
    internal override bool Draw(RenderContext context, float x, float y, float width, float height)
    {
        var widths = Widths(context, width);
        var rowHeight = Math.Max(height, RowHeight(context, widths));
        for (var index = 0; index < Items.Count; index++)
        {
            Items[index].Item.Draw(context, x, y, widths[index], rowHeight);
            x += widths[index];
        }

        return true;
    }

    private float RowHeight(RenderContext context, float[] widths) =>
        Items.Select((item, index) => item.Item.Measure(context, widths[index], float.PositiveInfinity).Height)
            .DefaultIfEmpty(0)
            .Max();

    private float[] Widths(RenderContext context, float width)
    {
        var widths = Items.Select(item => item.Kind switch
        {
            RowItemKind.Constant => item.Size,
            RowItemKind.Auto => item.Item.Measure(context, width, float.PositiveInfinity).Width,
            _ => 0
        }).ToArray();
        var relativeTotal = Items.Where(item => item.Kind == RowItemKind.Relative).Sum(item => item.Size);
        var share = Math.Max(0, width - widths.Sum()) / relativeTotal;
        for (var index = 0; index < Items.Count; index++)
        {
            widths[index] += Items[index].Kind == RowItemKind.Relative ? Items[index].Size * share : 0;
        }

        return widths;
    }
}

/// <summary>
/// Only header cells are repeated on each page here; QuestPDF tables can also have a footer, which
/// this stub has no list for.
/// </summary>
internal sealed class TableNode : Node
{
    private int _row;
    private List<List<(TableCell Cell, int Column)>>? _headerRows;
    private List<List<(TableCell Cell, int Column)>>? _rows;

    internal List<(float Size, bool Relative)> Columns { get; } = [];

    internal List<TableCell> HeaderCells { get; } = [];

    internal List<TableCell> Cells { get; } = [];

    internal override Plan Measure(RenderContext context, float width, float height) =>
        Layout(context, 0, 0, width, height, draw: false);

    internal override bool Draw(RenderContext context, float x, float y, float width, float height) =>
        Layout(context, x, y, width, height, draw: true).Fit == Fit.Full;

    // The header is drawn on every page the table runs onto; a page break falls between rows.
    private Plan Layout(RenderContext context, float x, float y, float width, float height, bool draw)
    {
        _headerRows ??= Place(HeaderCells);
        _rows ??= Place(Cells);
        var fixedWidth = Columns.Where(column => !column.Relative).Sum(column => column.Size);
        var relativeTotal = Columns.Where(column => column.Relative).Sum(column => column.Size);
        var share = Math.Max(0, width - fixedWidth) / Math.Max(relativeTotal, 1e-6f);
        var edges = new float[Columns.Count + 1];
        for (var index = 0; index < Columns.Count; index++)
        {
            edges[index + 1] = edges[index] + (Columns[index].Relative ? Columns[index].Size * share : Columns[index].Size);
        }

        float used = 0;
        foreach (var row in _headerRows)
        {
            var rowHeight = RowHeight(row);
            DrawCells(row, used, rowHeight);
            used += rowHeight;
        }

        for (var index = _row; index < _rows.Count; index++)
        {
            var rowHeight = RowHeight(_rows[index]);
            if (used + rowHeight > height + Slack)
            {
                if (!draw || !context.Force || index > _row)
                {
                    return index > _row ? new Plan(Fit.Partial, width, used) : Plan.Nothing;
                }

                context.Force = false;
            }

            DrawCells(_rows[index], used, rowHeight);
            _row = draw ? index + 1 : _row;
            used += rowHeight;
        }

        _row = draw ? 0 : _row;
        return new Plan(Fit.Full, width, used);

        float RowHeight(List<(TableCell Cell, int Column)> row) =>
            row.Select(entry => entry.Cell.Measure(context, CellWidth(entry), float.PositiveInfinity).Height).DefaultIfEmpty(0).Max();

        float CellWidth((TableCell Cell, int Column) entry) =>
            edges[Math.Min(entry.Column + entry.Cell.Span, Columns.Count)] - edges[entry.Column];

        void DrawCells(List<(TableCell Cell, int Column)> row, float top, float rowHeight)
        {
            foreach (var entry in row.Where(_ => draw))
            {
                entry.Cell.Draw(context, x + edges[entry.Column], y + top, CellWidth(entry), rowHeight);
            }
        }
    }

    private List<List<(TableCell Cell, int Column)>> Place(List<TableCell> cells)
    {
        var rows = new List<List<(TableCell Cell, int Column)>>();
        var column = Columns.Count;
        foreach (var cell in cells)
        {
            if (column + cell.Span > Columns.Count)
            {
                rows.Add([]);
                column = 0;
            }

            rows[^1].Add((cell, column));
            column += cell.Span;
        }

        return rows;
    }
}
