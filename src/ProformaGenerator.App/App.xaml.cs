/*
 * Starts the application. The constructor sets up the SQLite native provider and the QuestPDF
 * license, then OnStartup builds the services, initializes the workspace and records onboarding
 * state. It runs the onboarding wizard when setup is still needed, then opens the main window with
 * a view model built from the loaded snapshot. Any start-up exception shows a message box and
 * exits with code 1.
 */
using System.IO;
using System.Windows;
using ProformaGenerator.App.ViewModels;
using ProformaGenerator.App.Views;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;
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

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            var services = ProformaAppServices.Create();
            // Checked before InitializeAsync runs, so the flag reflects whether the database
            // existed before workspace initialization.
            var isFirstInstall = !File.Exists(services.AppData.DatabasePath);
            await services.Workspace.InitializeAsync().ConfigureAwait(true);
            OnboardingStateStore.EnsureInitialized(services.AppData, isFirstInstall);

            var snapshot = await services.Workspace.LoadSnapshotAsync().ConfigureAwait(true);
            var createFirstProforma = false;
            if (OnboardingStateStore.NeedsSetup(services.AppData))
            {
                createFirstProforma = OnboardingWizard.Show(null!, services.Company, services.AppData, snapshot.Company).CreateFirstProforma;
                // Reloaded because the wizard works through the company service, so the main view
                // model sees whatever it saved.
                snapshot = await services.Workspace.LoadSnapshotAsync().ConfigureAwait(true);
            }

            var viewModel = new MainViewModel(services, snapshot);
            MainWindow = new MainWindow { DataContext = viewModel };
            MainWindow.Show();
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (createFirstProforma)
            {
                // Runs after Show, so the new proforma opens inside a visible main window.
                await viewModel.StartNewProformaFromOnboardingAsync().ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Proforma Generator could not start: {exception.Message}", "Start-up failed", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
