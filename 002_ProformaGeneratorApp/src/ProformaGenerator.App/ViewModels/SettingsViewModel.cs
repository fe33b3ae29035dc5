using System.Diagnostics;
using Microsoft.Win32;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private const string ImageFilter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";

    private readonly ICompanyService _companyService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IBackupService _backupService;
    private readonly ProformaAppDataPaths _appData;
    private readonly Func<DashboardSnapshot, Task> _refreshWorkspace;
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
    private string _website = string.Empty;
    private string _bankName = string.Empty;
    private string _accountName = string.Empty;
    private string _accountNumber = string.Empty;
    private string _ifscCode = string.Empty;
    private string _termsAndConditions = string.Empty;
    private string? _logoPath;
    private string? _qrCodePath;
    private string? _signaturePath;
    private string? _termsDocumentPath;
    private string _backupFolder = string.Empty;
    private BackupSchedule _backupSchedule;
    private int _keepLast;
    private string _lastAutomaticBackupText = "Never";
    private string _statusMessage = "Ready.";
    private bool _isBusy;

    public SettingsViewModel(
        ICompanyService companyService,
        IWorkspaceService workspaceService,
        IBackupService backupService,
        ProformaAppDataPaths appData,
        DashboardSnapshot snapshot,
        Func<DashboardSnapshot, Task> refreshWorkspace)
    {
        _companyService = companyService ?? throw new ArgumentNullException(nameof(companyService));
        _workspaceService = workspaceService ?? throw new ArgumentNullException(nameof(workspaceService));
        _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));
        _refreshWorkspace = refreshWorkspace ?? throw new ArgumentNullException(nameof(refreshWorkspace));
        ArgumentNullException.ThrowIfNull(snapshot);

        SaveCommand = new AsyncRelayCommand(SaveCompanyAsync, () => !IsBusy);
        ChooseLogoCommand = new RelayCommand(() => LogoPath = ChooseFile("Choose company logo", ImageFilter, "Logo", source => _appData.GetCompanyAssetPath("logo", source)) ?? LogoPath);
        ChooseQrCodeCommand = new RelayCommand(() => QrCodePath = ChooseFile("Choose QR code", ImageFilter, "QR code", source => _appData.GetCompanyAssetPath("qr", source)) ?? QrCodePath);
        ChooseSignatureCommand = new RelayCommand(() => SignaturePath = ChooseFile("Choose signature", ImageFilter, "Signature", source => _appData.GetCompanyAssetPath("signature", source)) ?? SignaturePath);
        ChooseTermsDocumentCommand = new RelayCommand(() => TermsDocumentPath = ChooseFile("Choose terms document", "PDF (*.pdf)|*.pdf", "Terms document", _appData.GetAttachmentPath) ?? TermsDocumentPath);
        SavePreferencesCommand = new RelayCommand(SavePreferences);
        BackupNowCommand = new AsyncRelayCommand(BackupNowAsync, () => !IsBusy);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => !IsBusy);

        LoadCompany(snapshot.Company);
        var preferences = _backupService.GetPreferences();
        BackupFolder = preferences.FolderPath;
        BackupSchedule = preferences.Schedule;
        KeepLast = preferences.KeepLast;
        if (preferences.LastAutomaticBackupUtc is { } last)
        {
            UpdateLastBackupDate(last.LocalDateTime);
        }
    }

    public string SectionTitle => "Settings";
    public string HeaderSubtitle => "Company profile, bank details and backup.";
    public BackupSchedule[] ScheduleOptions { get; } = Enum.GetValues<BackupSchedule>();

    public string CompanyName { get => _companyName; set => SetProperty(ref _companyName, value); }
    public string AddressLine1 { get => _addressLine1; set => SetProperty(ref _addressLine1, value); }
    public string AddressLine2 { get => _addressLine2; set => SetProperty(ref _addressLine2, value); }
    public string City { get => _city; set => SetProperty(ref _city, value); }
    public string State { get => _state; set => SetProperty(ref _state, value); }
    public string PostalCode { get => _postalCode; set => SetProperty(ref _postalCode, value); }
    public string Country { get => _country; set => SetProperty(ref _country, value); }
    public string GstNumber { get => _gstNumber; set => SetProperty(ref _gstNumber, value); }
    public string PanNumber { get => _panNumber; set => SetProperty(ref _panNumber, value); }
    public string PhoneNumber { get => _phoneNumber; set => SetProperty(ref _phoneNumber, value); }
    public string Email { get => _email; set => SetProperty(ref _email, value); }
    public string Website { get => _website; set => SetProperty(ref _website, value); }
    public string BankName { get => _bankName; set => SetProperty(ref _bankName, value); }
    public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value); }
    public string AccountNumber { get => _accountNumber; set => SetProperty(ref _accountNumber, value); }
    public string IfscCode { get => _ifscCode; set => SetProperty(ref _ifscCode, value); }
    public string TermsAndConditions { get => _termsAndConditions; set => SetProperty(ref _termsAndConditions, value); }
    public string? LogoPath { get => _logoPath; private set => SetProperty(ref _logoPath, value); }
    public string? QrCodePath { get => _qrCodePath; private set => SetProperty(ref _qrCodePath, value); }
    public string? SignaturePath { get => _signaturePath; private set => SetProperty(ref _signaturePath, value); }
    public string? TermsDocumentPath { get => _termsDocumentPath; private set => SetProperty(ref _termsDocumentPath, value); }
    public string BackupFolder { get => _backupFolder; set => SetProperty(ref _backupFolder, value); }
    public BackupSchedule BackupSchedule { get => _backupSchedule; set => SetProperty(ref _backupSchedule, value); }
    public int KeepLast { get => _keepLast; set => SetProperty(ref _keepLast, value); }
    public string LastAutomaticBackupText { get => _lastAutomaticBackupText; private set => SetProperty(ref _lastAutomaticBackupText, value); }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand ChooseLogoCommand { get; }
    public RelayCommand ChooseQrCodeCommand { get; }
    public RelayCommand ChooseSignatureCommand { get; }
    public RelayCommand ChooseTermsDocumentCommand { get; }
    public RelayCommand SavePreferencesCommand { get; }
    public AsyncRelayCommand BackupNowCommand { get; }
    public AsyncRelayCommand RestoreCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
            BackupNowCommand.RaiseCanExecuteChanged();
            RestoreCommand.RaiseCanExecuteChanged();
        }
    }

    public void LoadCompany(CompanyProfile company)
    {
        ArgumentNullException.ThrowIfNull(company);
        CompanyName = company.Name;
        AddressLine1 = company.Address.Line1;
        AddressLine2 = company.Address.Line2 ?? string.Empty;
        City = company.Address.City;
        State = company.Address.State;
        PostalCode = company.Address.PostalCode;
        Country = company.Address.Country;
        GstNumber = company.GstNumber ?? string.Empty;
        PanNumber = company.PanNumber ?? string.Empty;
        PhoneNumber = company.PhoneNumber ?? string.Empty;
        Email = company.Email ?? string.Empty;
        Website = company.Website ?? string.Empty;
        BankName = company.BankName ?? string.Empty;
        AccountName = company.AccountName ?? string.Empty;
        AccountNumber = company.AccountNumber ?? string.Empty;
        IfscCode = company.IfscCode ?? string.Empty;
        TermsAndConditions = company.TermsAndConditions ?? string.Empty;
        LogoPath = company.LogoPath;
        QrCodePath = company.QrCodePath;
        SignaturePath = company.SignaturePath;
        TermsDocumentPath = company.TermsDocumentPath;
    }

    public void UpdateLastBackupDate(DateTime value)
    {
        LastAutomaticBackupText = value.ToString("dd MMM yyyy HH:mm");
    }

    private async Task SaveCompanyAsync()
    {
        if (string.IsNullOrWhiteSpace(CompanyName) ||
            string.IsNullOrWhiteSpace(AddressLine1) ||
            string.IsNullOrWhiteSpace(City) ||
            string.IsNullOrWhiteSpace(State) ||
            string.IsNullOrWhiteSpace(PostalCode))
        {
            StatusMessage = "Company name, address line 1, city, state and postal code are required.";
            return;
        }

        IsBusy = true;
        try
        {
            var company = BuildCompany();
            await _companyService.SaveAsync(company).ConfigureAwait(true);
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            LoadCompany(snapshot.Company);
            StatusMessage = $"Saved {company.Name}.";
            await _refreshWorkspace(snapshot).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string? ChooseFile(string title, string filter, string label, Func<string, string> destination)
    {
        var openDialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
        };
        if (openDialog.ShowDialog() != true)
        {
            return null;
        }

        try
        {
            var path = ProformaAppDataPaths.CopyManagedFile(openDialog.FileName, destination(openDialog.FileName));
            StatusMessage = $"{label} added. Save the company profile to keep it.";
            return path;
        }
        catch (Exception exception)
        {
            StatusMessage = $"{label} copy failed: {exception.Message}";
            return null;
        }
    }

    private void SavePreferences()
    {
        try
        {
            _backupService.SavePreferences(_backupService.GetPreferences() with
            {
                FolderPath = BackupFolder.Trim(),
                Schedule = BackupSchedule,
                KeepLast = KeepLast,
            });
            StatusMessage = "Backup preferences saved.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Saving backup preferences failed: {exception.Message}";
        }
    }

    private async Task BackupNowAsync()
    {
        IsBusy = true;
        try
        {
            var path = await _backupService.CreateBackupAsync().ConfigureAwait(true);
            StatusMessage = $"Backup created: {path}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Backup failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RestoreAsync()
    {
        var openDialog = new OpenFileDialog
        {
            Title = "Restore backup",
            Filter = "Proforma backup (*.pgbak)|*.pgbak",
        };
        if (openDialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _backupService.RestoreBackupAsync(openDialog.FileName).ConfigureAwait(true);
            StatusMessage = result.Message;
            if (result.RequiresRestart)
            {
                System.Windows.MessageBox.Show(result.Message, "Restore backup");
                Process.Start(Environment.ProcessPath!);
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception exception)
        {
            StatusMessage = $"Restore failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private CompanyProfile BuildCompany()
    {
        return new CompanyProfile(
            CompanyName.Trim(),
            new Address(
                AddressLine1.Trim(),
                AddressLine2.Trim(),
                City.Trim(),
                State.Trim(),
                PostalCode.Trim(),
                string.IsNullOrWhiteSpace(Country) ? "India" : Country.Trim()),
            LogoPath,
            NullIfBlank(GstNumber),
            NullIfBlank(PanNumber),
            NullIfBlank(PhoneNumber),
            NullIfBlank(Email),
            NullIfBlank(Website),
            NullIfBlank(BankName),
            NullIfBlank(AccountName),
            NullIfBlank(AccountNumber),
            NullIfBlank(IfscCode),
            QrCodePath,
            SignaturePath,
            NullIfBlank(TermsAndConditions),
            TermsDocumentPath);
    }

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
