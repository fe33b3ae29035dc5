/*
 * Backs the settings screen. It extends the shared company form with logo, QR code, signature and
 * terms-document pickers, and adds backup preferences, manual backup and restore. The constructor
 * fills the company fields from the snapshot and the backup fields from the backup service. Saving
 * the company reloads a fresh snapshot, refills the form from it and passes it to the refresh
 * callback, while a restore may restart the application. IsBusy disables save, backup and restore
 * while one of them runs.
 */
using System.Diagnostics;
using Microsoft.Win32;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class SettingsViewModel : CompanyFormViewModel
{
    private readonly ICompanyService _companyService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IBackupService _backupService;
    private readonly ProformaAppDataPaths _appData;
    private readonly Func<DashboardSnapshot, Task> _refreshWorkspace;
    private string _backupFolder = string.Empty;
    private BackupSchedule _backupSchedule;
    private int _keepLast;
    private string _lastAutomaticBackupText = "Never";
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
        // Each picker keeps its current path when ChooseFile returns null. Images go to a company
        // asset path per kind, and the terms PDF goes to an attachment path.
        ChooseLogoCommand = new RelayCommand(() => LogoPath = ChooseFile("Choose company logo", ImageFilter, "Logo", source => _appData.GetCompanyAssetPath("logo", source)) ?? LogoPath);
        ChooseQrCodeCommand = new RelayCommand(() => QrCodePath = ChooseFile("Choose QR code", ImageFilter, "QR code", source => _appData.GetCompanyAssetPath("qr", source)) ?? QrCodePath);
        ChooseSignatureCommand = new RelayCommand(() => SignaturePath = ChooseFile("Choose signature", ImageFilter, "Signature", source => _appData.GetCompanyAssetPath("signature", source)) ?? SignaturePath);
        ChooseTermsDocumentCommand = new RelayCommand(() => TermsDocumentPath = ChooseFile("Choose terms document", "PDF (*.pdf)|*.pdf", "Terms document", _appData.GetAttachmentPath) ?? TermsDocumentPath);
        // Not tied to IsBusy, so preferences can be saved while a backup or restore is running.
        SavePreferencesCommand = new RelayCommand(SavePreferences);
        BackupNowCommand = new AsyncRelayCommand(BackupNowAsync, () => !IsBusy);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => !IsBusy);

        StatusMessage = "Ready.";
        LoadCompany(snapshot.Company);
        var preferences = _backupService.GetPreferences();
        BackupFolder = preferences.FolderPath;
        BackupSchedule = preferences.Schedule;
        KeepLast = preferences.KeepLast;
        // When no automatic backup has been recorded, the text keeps its initial value, Never.
        if (preferences.LastAutomaticBackupUtc is { } last)
        {
            UpdateLastBackupDate(last.LocalDateTime);
        }
    }

    public string SectionTitle => "Settings";
    public string HeaderSubtitle => "Company profile, bank details and backup.";
    /// <summary>
    /// Every value of the enum, for the schedule picker.
    /// </summary>
    public BackupSchedule[] ScheduleOptions { get; } = Enum.GetValues<BackupSchedule>();

    public string BackupFolder { get => _backupFolder; set => SetProperty(ref _backupFolder, value); }
    public BackupSchedule BackupSchedule { get => _backupSchedule; set => SetProperty(ref _backupSchedule, value); }
    /// <summary>
    /// Not range-checked here; whatever number is entered reaches the backup service on
    /// SavePreferences.
    /// </summary>
    public int KeepLast { get => _keepLast; set => SetProperty(ref _keepLast, value); }
    public string LastAutomaticBackupText { get => _lastAutomaticBackupText; private set => SetProperty(ref _lastAutomaticBackupText, value); }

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

    /// <summary>
    /// Formats as a two-digit day, abbreviated month name, four-digit year and 24-hour hours and
    /// minutes, using the current culture's month names.
    /// </summary>
    public void UpdateLastBackupDate(DateTime value)
    {
        LastAutomaticBackupText = value.ToLocalTime().ToString("dd MMM yyyy HH:mm");
    }

    private async Task SaveCompanyAsync()
    {
        // A validation failure has already set StatusMessage, so the method returns before IsBusy
        // is touched.
        if (!HasRequiredFields())
        {
            return;
        }

        IsBusy = true;
        try
        {
            var company = BuildCompany();
            await _companyService.SaveAsync(company).ConfigureAwait(true);
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            // Refills the form from what was stored, so trimming and blank-to-null changes show up
            // immediately.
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

    private void SavePreferences()
    {
        try
        {
            // Starts from the stored preferences and copies them with a with expression, so fields
            // this screen does not edit, such as the last automatic backup time, are carried over.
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
            // The service returns the backup's path, which is shown in full in the message.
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

    /// <summary>
    /// The file dialog runs before IsBusy is set, so cancelling never toggles the busy state.
    /// </summary>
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
            // When a restart is needed, the message is also shown modally. A new instance of the
            // current executable then starts before this one shuts down.
            if (result.RequiresRestart)
            {
                System.Windows.MessageBox.Show(result.Message, "Restore backup");
                Process.Start(Environment.ProcessPath!);
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception exception)
        {
            // If starting the new process throws, Shutdown is never reached; the app keeps running
            // and shows the error here.
            StatusMessage = $"Restore failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
