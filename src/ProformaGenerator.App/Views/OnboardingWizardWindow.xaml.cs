/*
 * Runs the first-run setup wizard modally and reports the outcome. Show treats only a true dialog
 * result as completion. It reads CreateFirstProformaRequested from the view model no matter how
 * the dialog closed.
 */
using System.Windows;
using ProformaGenerator.App.ViewModels;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.Views;

public static class OnboardingWizard
{
    public static OnboardingWizardResult Show(
        Window owner,
        ICompanyService companyService,
        ProformaAppDataPaths appData,
        CompanyProfile? existingCompany)
    {
        var viewModel = new OnboardingWizardViewModel(companyService, appData, existingCompany);
        var window = new OnboardingWizardWindow(viewModel)
        {
            Owner = owner
        };

        // Closing the window from its title bar leaves DialogResult null, which counts as not
        // completed.
        var completed = window.ShowDialog() == true;
        return new OnboardingWizardResult(completed, viewModel.CreateFirstProformaRequested);
    }
}

public sealed record OnboardingWizardResult(bool Completed, bool CreateFirstProforma);

public partial class OnboardingWizardWindow : Window
{
    public OnboardingWizardWindow(OnboardingWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        viewModel.RequestClose += completed =>
        {
            DialogResult = completed;
            Close();
        };
    }

    /// <summary>
    /// The cast throws InvalidCastException if DataContext has been replaced with another type.
    /// </summary>
    public OnboardingWizardViewModel ViewModel => (OnboardingWizardViewModel)DataContext;
}
