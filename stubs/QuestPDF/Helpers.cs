// Stand-in for QuestPDF: the page size and colour constants that Core uses.
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public const string Black = "#000000";
    public const string White = "#FFFFFF";
}
