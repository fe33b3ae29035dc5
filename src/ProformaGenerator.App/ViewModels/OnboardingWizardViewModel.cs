/*
 * Drives the first-run setup form, reusing the shared company fields and offering a logo picker. A
 * new setup starts with the default terms text, while an existing profile is loaded for editing.
 * Finishing saves the profile, records onboarding as done and asks the hosting window to close.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class OnboardingWizardViewModel : CompanyFormViewModel
{
    private readonly ICompanyService _companyService;
    private readonly ProformaAppDataPaths _appData;

    public OnboardingWizardViewModel(
        ICompanyService companyService,
        ProformaAppDataPaths appData,
        CompanyProfile? existingCompany)
    {
        _companyService = companyService ?? throw new ArgumentNullException(nameof(companyService));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));

        // Falling back to the current LogoPath keeps the old logo when the dialog is cancelled or
        // the copy fails.
        BrowseLogoCommand = new RelayCommand(() => LogoPath = ChooseFile("Choose company logo", ImageFilter, "Logo", source => _appData.GetCompanyAssetPath("logo", source)) ?? LogoPath);
        FinishCommand = new AsyncRelayCommand(() => FinishAsync(false));
        FinishAndCreateProformaCommand = new AsyncRelayCommand(() => FinishAsync(true));

        StatusMessage = "Enter your company details to finish setup.";
        if (existingCompany is not null)
        {
            LoadCompany(existingCompany);
        }
        else
        {
            TermsAndConditions = CompanyTermsDefaults.Text;
        }
    }

    /// <summary>
    /// Raised with true only after a successful save; a failed save leaves the wizard open with the
    /// error shown in StatusMessage.
    /// </summary>
    public event Action<bool>? RequestClose;

    public bool CreateFirstProformaRequested { get; private set; }

    public RelayCommand BrowseLogoCommand { get; }
    public AsyncRelayCommand FinishCommand { get; }
    public AsyncRelayCommand FinishAndCreateProformaCommand { get; }

    private async Task FinishAsync(bool createFirstProforma)
    {
        if (!HasRequiredFields())
        {
            return;
        }

        try
        {
            await _companyService.SaveAsync(BuildCompany()).ConfigureAwait(true);
            // Runs only after SaveAsync completes, so a save that throws never marks onboarding as
            // done.
            OnboardingStateStore.MarkCompleted(_appData);
            // Set before RequestClose so a handler can read which finish button was used.
            CreateFirstProformaRequested = createFirstProforma;
            RequestClose?.Invoke(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
    }
}
