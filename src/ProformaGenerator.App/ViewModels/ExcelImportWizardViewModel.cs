/*
 * A dialog that imports customers or products from a spreadsheet. The user picks a file, LoadFile
 * builds a validated preview through CustomerSpreadsheet or ProductSpreadsheet, and the preview
 * rows are copied into Rows for display. Confirming saves each importable row through the matching
 * service, reloads the workspace snapshot and passes it to the caller's refresh callback. IsBusy,
 * ImportCompleted and Preview together decide which commands are enabled, and each setter
 * re-raises the affected commands. Closing reports through RequestClose whether an import
 * succeeded.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;
using ProformaGenerator.Core.Import;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class ExcelImportWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Any value other than Customers is handled as products throughout the class.
    /// </summary>
    private readonly SpreadsheetImportKind _kind;
    private readonly IReadOnlyList<Customer> _existingCustomers;
    private readonly IReadOnlyList<Product> _existingProducts;
    private readonly IWorkspaceService _workspaceService;
    /// <summary>
    /// These may be null. The one matching _kind is checked only when importing, and a missing
    /// service is reported in StatusMessage.
    /// </summary>
    private readonly ICustomerService? _customerService;
    private readonly IProductService? _productService;
    private readonly Func<DashboardSnapshot, Task> _refreshWorkspace;
    private SpreadsheetImportPreview? _preview;
    private bool _isBusy;
    private bool _importCompleted;
    private string _statusMessage = "Choose an Excel (.xlsx) or CSV file to preview.";

    public ExcelImportWizardViewModel(
        SpreadsheetImportKind kind,
        IReadOnlyList<Customer> existingCustomers,
        IReadOnlyList<Product> existingProducts,
        IWorkspaceService workspaceService,
        ICustomerService? customerService,
        IProductService? productService,
        Func<DashboardSnapshot, Task> refreshWorkspace)
    {
        _kind = kind;
        // Null lists become empty, so the preview then has no existing records to compare against.
        _existingCustomers = existingCustomers ?? Array.Empty<Customer>();
        _existingProducts = existingProducts ?? Array.Empty<Product>();
        _workspaceService = workspaceService ?? throw new ArgumentNullException(nameof(workspaceService));
        _customerService = customerService;
        _productService = productService;
        _refreshWorkspace = refreshWorkspace ?? throw new ArgumentNullException(nameof(refreshWorkspace));

        Rows = new ObservableCollection<ImportPreviewRow>();
        BrowseCommand = new RelayCommand(BrowseAndPreview, () => !IsBusy);
        ConfirmImportCommand = new AsyncRelayCommand(ConfirmImportAsync, CanConfirmImport);
        DownloadTemplateCommand = new RelayCommand(DownloadTemplate, () => !IsBusy);
        // Close is always enabled and passes ImportCompleted, so the host can tell whether any
        // data was saved.
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(ImportCompleted));
    }

    public event Action<bool>? RequestClose;

    public string Title => _kind == SpreadsheetImportKind.Customers ? "Import Customers" : "Import Products";

    public string Instructions => _kind == SpreadsheetImportKind.Customers
        ? "Excel → Preview → Validate → Import. Required: Name, Line1, City, State, PostalCode."
        : "Excel → Preview → Validate → Import. Required: ItemCode, Name, HsnCode, Unit, Rate. GstPercent optional (default 18%).";

    public ObservableCollection<ImportPreviewRow> Rows { get; }

    public SpreadsheetImportPreview? Preview
    {
        get => _preview;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications below fire only on a real change.
            if (!SetProperty(ref _preview, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(SummaryText));
            RaisePropertyChanged(nameof(HasPreview));
            ConfirmImportCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A preview that loaded but has file-level errors does not count as a preview here.
    /// </summary>
    public bool HasPreview => Preview is not null && Preview.FileErrors.Count == 0;

    public string SummaryText => Preview?.SummaryText ?? "No file loaded.";

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            BrowseCommand.RaiseCanExecuteChanged();
            ConfirmImportCommand.RaiseCanExecuteChanged();
            DownloadTemplateCommand.RaiseCanExecuteChanged();
        }
    }

    public bool ImportCompleted
    {
        get => _importCompleted;
        private set
        {
            if (!SetProperty(ref _importCompleted, value))
            {
                return;
            }

            ConfirmImportCommand.RaiseCanExecuteChanged();
        }
    }

    public int ImportedCount { get; private set; }

    public RelayCommand BrowseCommand { get; }

    public AsyncRelayCommand ConfirmImportCommand { get; }

    public RelayCommand DownloadTemplateCommand { get; }

    public RelayCommand CloseCommand { get; }

    public void LoadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        Preview = _kind == SpreadsheetImportKind.Customers
            ? CustomerSpreadsheet.Preview(path, _existingCustomers)
            : ProductSpreadsheet.Preview(path, _existingProducts);

        // Rows are replaced in place rather than swapping the collection, so the bound view keeps
        // the same collection instance.
        Rows.Clear();
        foreach (var row in Preview.Rows)
        {
            Rows.Add(row);
        }

        // Loading a new file resets the completed state, so confirm can be enabled again after an
        // earlier import.
        ImportCompleted = false;
        ImportedCount = 0;
        // Only the first file error is shown; the others stay in Preview.FileErrors.
        StatusMessage = Preview.FileErrors.Count > 0
            ? Preview.FileErrors[0]
            : "Preview ready — " + Preview.SummaryText;
        ConfirmImportCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Confirm needs an idle dialog, no finished import, and a preview that reports importable
    /// rows.
    /// </summary>
    private bool CanConfirmImport() => !IsBusy && !ImportCompleted && (Preview?.CanImport ?? false);

    private void BrowseAndPreview()
    {
        var dialog = new OpenFileDialog
        {
            Title = Title,
            Filter = "Excel or CSV|*.xlsx;*.xlsm;*.csv|Excel workbooks (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, and both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        LoadFile(dialog.FileName);
    }

    private void DownloadTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save import template",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = _kind == SpreadsheetImportKind.Customers ? "CustomerImportTemplate.xlsx" : "ProductImportTemplate.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (_kind == SpreadsheetImportKind.Customers)
        {
            CustomerSpreadsheet.ExportTemplate(dialog.FileName);
        }
        else
        {
            ProductSpreadsheet.ExportTemplate(dialog.FileName);
        }

        StatusMessage = "Template saved: " + dialog.FileName;
    }

    private async Task ConfirmImportAsync()
    {
        // Execute can be called directly without the can-execute check, so the preview is
        // validated again here.
        if (Preview is null || !Preview.CanImport)
        {
            StatusMessage = "Nothing valid to import.";
            return;
        }

        // Setting busy disables all three commands until the finally block clears it.
        IsBusy = true;
        try
        {
            // Only rows marked CanImport are saved, and each row's Entity is cast to the type that
            // matches _kind.
            var importable = Preview.Rows.Where(row => row.CanImport).ToArray();

            if (_kind == SpreadsheetImportKind.Customers)
            {
                if (_customerService is null)
                {
                    throw new InvalidOperationException("Customer service is not available.");
                }

                // Saves run one at a time. If one fails, the rows saved before it stay saved,
                // ImportCompleted stays false, and the error is shown.
                foreach (var row in importable)
                {
                    // ConfigureAwait(true) resumes on the captured context, so the property
                    // updates after the await happen on the dialog's thread.
                    await _customerService.SaveAsync((Customer)row.Entity!).ConfigureAwait(true);
                }
            }
            else
            {
                if (_productService is null)
                {
                    throw new InvalidOperationException("Product service is not available.");
                }

                foreach (var row in importable)
                {
                    await _productService.SaveAsync((Product)row.Entity!).ConfigureAwait(true);
                }
            }

            // The snapshot is loaded only after every save has finished, so the refresh sees the
            // new records.
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            await _refreshWorkspace(snapshot).ConfigureAwait(true);

            ImportedCount = importable.Length;
            ImportCompleted = true;
            // The message lowercases the enum name, for example "Imported 3 customers."
            StatusMessage = $"Imported {ImportedCount} {_kind.ToString().ToLowerInvariant()}. You can close this window.";
            ConfirmImportCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // Every exception, including a missing service, ends up as a status message instead of
            // propagating out of the command.
            StatusMessage = "Import failed: " + ex.Message;
        }
        finally
        {
            // This runs on success and on failure alike, so the commands are re-enabled either
            // way.
            IsBusy = false;
        }
    }
}
