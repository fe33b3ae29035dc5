// Stand-in for QuestPDF: the fluent extension methods on documents and containers.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    public static byte[] GeneratePdf(this IDocument document) => DocumentRenderer.GeneratePdf(document);

    public static void Page(this IDocumentContainer container, Action<PageDescriptor> page)
    {
        var descriptor = new PageDescriptor();
        page(descriptor);
        ((DocumentContainer)container).Pages.Add(descriptor);
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> content)
    {
        var column = new ColumnDescriptor();
        content(column);
        container.Wrap(column.Node);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> content)
    {
        var row = new RowDescriptor();
        content(row);
        container.Wrap(row.Node);
    }

    public static IContainer Table(this IContainer container, Action<TableDescriptor> content)
    {
        var table = new TableDescriptor();
        content(table);
        container.Wrap(table.Node);
        return container;
    }

    public static IContainer ColumnSpan(this IContainer cell, uint span)
    {
        ((TableCell)cell).Span = (int)span;
        return cell;
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        container.Wrap(descriptor.Node);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        container.Wrap(descriptor.Node);
    }

    public static ImageDescriptor Image(this IContainer container, string path)
    {
        container.Wrap(new ImageNode(path));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        new(container.Wrap(new LineNode(thickness)));

    public static IContainer ShowOnce(this IContainer container) => container.Wrap(new PagingNode(PagingKind.ShowOnce));

    public static IContainer SkipOnce(this IContainer container) => container.Wrap(new PagingNode(PagingKind.SkipOnce));

    public static IContainer ShowEntire(this IContainer container) => container.Wrap(new PagingNode(PagingKind.ShowEntire));

    public static IContainer EnsureSpace(this IContainer container, float minHeight) =>
        container.Wrap(new PagingNode(PagingKind.EnsureSpace, minHeight));

    public static IContainer Padding(this IContainer container, float value) => container.Pad(value, value, value, value);

    public static IContainer PaddingTop(this IContainer container, float value) => container.Pad(0, value, 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value) => container.Pad(0, 0, 0, value);

    public static IContainer PaddingRight(this IContainer container, float value) => container.Pad(0, 0, value, 0);

    public static IContainer PaddingVertical(this IContainer container, float value) => container.Pad(0, value, 0, value);

    public static IContainer PaddingHorizontal(this IContainer container, float value) => container.Pad(value, 0, value, 0);

    public static IContainer Border(this IContainer container, float width) => container.Wrap(new BoxNode { Top = width, Bottom = width, Left = width, Right = width });

    public static IContainer BorderTop(this IContainer container, float width) => container.Wrap(new BoxNode { Top = width });

    public static IContainer BorderBottom(this IContainer container, float width) => container.Wrap(new BoxNode { Bottom = width });

    /// <summary>
    /// The cast only works when the container is the box returned by Border, BorderTop or
    /// BorderBottom, and any other container throws; QuestPDF's BorderColor also works on a
    /// container that has no border yet.
    /// </summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((BoxNode)container).Color = color;
        return container;
    }

    public static IContainer Background(this IContainer container, string color) => container.Wrap(new BoxNode { Fill = color });

    public static IContainer AlignLeft(this IContainer container) => container.Wrap(new AlignNode { Horizontal = 0 });

    public static IContainer AlignCenter(this IContainer container) => container.Wrap(new AlignNode { Horizontal = 0.5f });

    public static IContainer AlignRight(this IContainer container) => container.Wrap(new AlignNode { Horizontal = 1 });

    public static IContainer AlignMiddle(this IContainer container) => container.Wrap(new AlignNode { Vertical = 0.5f });

    public static IContainer Width(this IContainer container, float value) => container.Wrap(new SizeNode { Width = value });

    public static IContainer Height(this IContainer container, float value) => container.Wrap(new SizeNode { Height = value });

    public static IContainer MaxWidth(this IContainer container, float value) => container.Wrap(new SizeNode { MaxWidth = value });

    public static IContainer MinHeight(this IContainer container, float value) => container.Wrap(new SizeNode { MinHeight = value });

    private static IContainer Pad(this IContainer container, float left, float top, float right, float bottom) =>
        container.Wrap(new PaddingNode { Left = left, Top = top, Right = right, Bottom = bottom });

    /// <summary>
    /// Giving a container a second child here replaces the first one without complaint, whereas
    /// QuestPDF rejects a second child on a single-child container with an exception.
    /// </summary>
    private static T Wrap<T>(this IContainer container, T node)
        where T : Node
    {
        ((Container)container).Child = node;
        return node;
    }
}
