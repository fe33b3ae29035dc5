using Microsoft.Win32;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class OnboardingWizardViewModel : ViewModelBase
{
    private readonly ICompanyService _companyService;
    private readonly ProformaAppDataPaths _appData;
    private readonly CompanyProfile? _existingCompany;
    private string _companyName = string.Empty;
    private string _addressLine1 = string.Empty;
    private string _addressLine2 = string.Empty;
    private string _city = string.Empty;
    private string _state = string.Empty;
    private string _postalCode = string.Empty;
    private string _country = "India";
    private string _gstNumber = string.Empty;
    private string _panNumber = string.Empty;
    private string _phoneNumber = string.Empty;
    private string _email = string.Empty;
    private string _bankName = string.Empty;
    private string _accountName = string.Empty;
    private string _accountNumber = string.Empty;
    private string _ifscCode = string.Empty;
    private string _logoPath = string.Empty;
    private string _statusMessage = "Enter your company details to finish setup.";
    private bool _isSaving;

    public OnboardingWizardViewModel(
        ICompanyService companyService,
        ProformaAppDataPaths appData,
        CompanyProfile? existingCompany)
    {
        _companyService = companyService ?? throw new ArgumentNullException(nameof(companyService));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));
        _existingCompany = existingCompany;

        BrowseLogoCommand = new RelayCommand(BrowseLogo);
        FinishCommand = new AsyncRelayCommand(() => FinishAsync(false));
        FinishAndCreateProformaCommand = new AsyncRelayCommand(() => FinishAsync(true));

        if (existingCompany is not null)
        {
            CompanyName = existingCompany.Name;
            AddressLine1 = existingCompany.Address.Line1;
            AddressLine2 = existingCompany.Address.Line2 ?? string.Empty;
            City = existingCompany.Address.City;
            State = existingCompany.Address.State;
            PostalCode = existingCompany.Address.PostalCode;
            Country = existingCompany.Address.Country;
            GstNumber = existingCompany.GstNumber ?? string.Empty;
            PanNumber = existingCompany.PanNumber ?? string.Empty;
            PhoneNumber = existingCompany.PhoneNumber ?? string.Empty;
            Email = existingCompany.Email ?? string.Empty;
            BankName = existingCompany.BankName ?? string.Empty;
            AccountName = existingCompany.AccountName ?? string.Empty;
            AccountNumber = existingCompany.AccountNumber ?? string.Empty;
            IfscCode = existingCompany.IfscCode ?? string.Empty;
            LogoPath = existingCompany.LogoPath ?? string.Empty;
        }
    }

    public event Action<bool>? RequestClose;

    public bool CreateFirstProformaRequested { get; private set; }

    public string CompanyName
    {
        get => _companyName;
        set => SetProperty(ref _companyName, value);
    }

    public string AddressLine1
    {
        get => _addressLine1;
        set => SetProperty(ref _addressLine1, value);
    }

    public string AddressLine2
    {
        get => _addressLine2;
        set => SetProperty(ref _addressLine2, value);
    }

    public string City
    {
        get => _city;
        set => SetProperty(ref _city, value);
    }

    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }

    public string PostalCode
    {
        get => _postalCode;
        set => SetProperty(ref _postalCode, value);
    }

    public string Country
    {
        get => _country;
        set => SetProperty(ref _country, value);
    }

    public string GstNumber
    {
        get => _gstNumber;
        set => SetProperty(ref _gstNumber, value);
    }

    public string PanNumber
    {
        get => _panNumber;
        set => SetProperty(ref _panNumber, value);
    }

    public string PhoneNumber
    {
        get => _phoneNumber;
        set => SetProperty(ref _phoneNumber, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string BankName
    {
        get => _bankName;
        set => SetProperty(ref _bankName, value);
    }

    public string AccountName
    {
        get => _accountName;
        set => SetProperty(ref _accountName, value);
    }

    public string AccountNumber
    {
        get => _accountNumber;
        set => SetProperty(ref _accountNumber, value);
    }

    public string IfscCode
    {
        get => _ifscCode;
        set => SetProperty(ref _ifscCode, value);
    }

    public string LogoPath
    {
        get => _logoPath;
        private set => SetProperty(ref _logoPath, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public RelayCommand BrowseLogoCommand { get; }
    public AsyncRelayCommand FinishCommand { get; }
    public AsyncRelayCommand FinishAndCreateProformaCommand { get; }

    private void BrowseLogo()
    {
        var openDialog = new OpenFileDialog
        {
            Title = "Choose company logo",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (openDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var destination = _appData.GetCompanyAssetPath("logo", openDialog.FileName);
            LogoPath = ProformaAppDataPaths.CopyManagedFile(openDialog.FileName, destination);
            StatusMessage = "Logo added.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Logo copy failed: {exception.Message}";
        }
    }

    private async Task FinishAsync(bool createFirstProforma)
    {
        if (_isSaving)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CompanyName) ||
            string.IsNullOrWhiteSpace(AddressLine1) ||
            string.IsNullOrWhiteSpace(City) ||
            string.IsNullOrWhiteSpace(State) ||
            string.IsNullOrWhiteSpace(PostalCode))
        {
            StatusMessage = "Company name, address line 1, city, state and postal code are required.";
            return;
        }

        _isSaving = true;
        try
        {
            await _companyService.SaveAsync(BuildCompany()).ConfigureAwait(true);
            OnboardingStateStore.MarkCompleted(_appData);
            CreateFirstProformaRequested = createFirstProforma;
            RequestClose?.Invoke(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
        finally
        {
            _isSaving = false;
        }
    }

    private CompanyProfile BuildCompany()
    {
        var address = new Address(
            AddressLine1.Trim(),
            AddressLine2.Trim(),
            City.Trim(),
            State.Trim(),
            PostalCode.Trim(),
            string.IsNullOrWhiteSpace(Country) ? "India" : Country.Trim());
        var company = _existingCompany ?? new CompanyProfile(CompanyName, address, TermsAndConditions: CompanyTermsDefaults.Text);
        return company with
        {
            Name = CompanyName.Trim(),
            Address = address,
            LogoPath = OrNull(LogoPath),
            GstNumber = OrNull(GstNumber),
            PanNumber = OrNull(PanNumber),
            PhoneNumber = OrNull(PhoneNumber),
            Email = OrNull(Email),
            BankName = OrNull(BankName),
            AccountName = OrNull(AccountName),
            AccountNumber = OrNull(AccountNumber),
            IfscCode = OrNull(IfscCode),
        };
    }

    private static string? OrNull(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
