// Stand-in for QuestPDF: the document, container and text-style types that Core uses.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Only Community is defined in this stub, while QuestPDF also defines Professional and Enterprise.
/// </summary>
public enum LicenseType
{
    Community
}

public interface IContainer
{
}

public interface IDocumentContainer
{
}

public interface IDocument
{
    DocumentMetadata GetMetadata();

    void Compose(IDocumentContainer container);
}

public sealed record DocumentMetadata
{
    public string? Title { get; init; }

    public string? Author { get; init; }

    public string? Subject { get; init; }
}

public sealed record TextStyle
{
    internal float? Size { get; init; }

    internal string? Color { get; init; }

    internal bool? IsBold { get; init; }

    internal bool? IsItalic { get; init; }

    internal float? Height { get; init; }

    public TextStyle FontSize(float value) => this with { Size = value };

    public TextStyle FontColor(string value) => this with { Color = value };

    public TextStyle LineHeight(float value) => this with { Height = value };

    internal TextStyle Or(TextStyle fallback) => new()
    {
        Size = Size ?? fallback.Size,
        Color = Color ?? fallback.Color,
        IsBold = IsBold ?? fallback.IsBold,
        IsItalic = IsItalic ?? fallback.IsItalic,
        Height = Height ?? fallback.Height
    };
}
