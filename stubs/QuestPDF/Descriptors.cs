// Stand-in for QuestPDF: the fluent descriptors for pages, columns, rows, tables, text, images and lines.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;

    internal float PageMargin { get; private set; }

    internal TextStyle Style { get; private set; } = new();

    internal Container HeaderSlot { get; } = new();

    internal Container FooterSlot { get; } = new();

    internal Container ContentSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value) => PageMargin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());

    public IContainer Header() => HeaderSlot;

    public IContainer Footer() => FooterSlot;

    public IContainer Content() => ContentSlot;
}

public sealed class ColumnDescriptor
{
    internal ColumnNode Node { get; } = new();

    public void Spacing(float value) => Node.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Node.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowNode Node { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);

    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    private Container Add(RowItemKind kind, float size)
    {
        var item = new Container();
        Node.Items.Add((kind, size, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal TableNode Node { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> columns) =>
        columns(new TableColumnsDefinitionDescriptor(Node));

    public void Header(Action<TableCellDescriptor> header) => header(new TableCellDescriptor(Node.HeaderCells));

    public IContainer Cell() => new TableCellDescriptor(Node.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableNode _table;

    internal TableColumnsDefinitionDescriptor(TableNode table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((width, false));

    public void RelativeColumn(float size = 1) => _table.Columns.Add((size, true));
}

public sealed class TableCellDescriptor
{
    private readonly List<TableCell> _cells;

    internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;

    public IContainer Cell()
    {
        var cell = new TableCell();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    internal TextNode Node { get; } = new();

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? string.Empty });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Field = PageField.Current });

    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Field = PageField.Total });

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Node.Style = style(Node.Style);

    private TextSpanDescriptor Add(TextSpan span)
    {
        Node.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor FontSize(float value) => Set(_span.Style.FontSize(value));

    public TextSpanDescriptor FontColor(string value) => Set(_span.Style.FontColor(value));

    public TextSpanDescriptor LineHeight(float value) => Set(_span.Style.LineHeight(value));

    public TextSpanDescriptor Bold() => Set(_span.Style with { IsBold = true });

    /// <summary>
    /// SemiBold gives the same bold weight as Bold in this stub, while QuestPDF uses a distinct
    /// semi-bold weight.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();

    /// <summary>
    /// Light resets the span to regular weight here, while QuestPDF selects a lighter weight than
    /// regular.
    /// </summary>
    public TextSpanDescriptor Light() => Set(_span.Style with { IsBold = false });

    public TextSpanDescriptor Italic() => Set(_span.Style with { IsItalic = true });

    // Letter spacing is approximated by the font's own spacing.
    public TextSpanDescriptor LetterSpacing(float value) => this;

    private TextSpanDescriptor Set(TextStyle style)
    {
        _span.Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor()
    {
    }

    // Images are always kept in proportion and fitted into their box.
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly LineNode _line;

    internal LineDescriptor(LineNode line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}
