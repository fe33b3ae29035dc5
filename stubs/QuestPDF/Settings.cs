// Stand-in for QuestPDF: the licence setting is a plain value that nothing checks.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>
    /// Unlike this stub, QuestPDF refuses to generate a document while no licence is set.
    /// </summary>
    public static LicenseType? License { get; set; }
}
