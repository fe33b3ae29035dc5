using System.Windows;
using ProformaGenerator.Core.Persistence;
using QuestPDF.Infrastructure;

namespace ProformaGenerator.App;

public partial class App : Application
{
    public App()
    {
        SQLitePCL.Batteries_V2.Init();

        // Required by QuestPDF to suppress the runtime Community License error.
        QuestPDF.Settings.License = LicenseType.Community;
    }
}
