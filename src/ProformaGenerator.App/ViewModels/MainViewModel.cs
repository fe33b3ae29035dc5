/*
 * Runs the main window: it keeps one view model per section, maps navigation keys to them, and
 * sends global keyboard commands (save, preview, export, duplicate, add item, Enter, Escape, quick
 * search) to the active section or to the invoice editor. Dashboard actions arrive as callbacks
 * handed to DashboardViewModel, and most of them switch SelectedSection before delegating. A
 * shared DashboardSnapshot backs quick search and lookups. After a change, child view models call
 * back into RefreshWorkspaceAsync, which replaces the snapshot, rebuilds the dashboard and pushes
 * the new data into the other sections. Setting SelectedSection swaps CurrentViewModel and the
 * title, then re-raises command availability.
 */
using System.Collections.ObjectModel;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly ProformaAppServices _services;
    /// <summary>
    /// Keyed by the same strings as NavigationItems. UpdateActiveSection indexes it directly, so a
    /// navigation key with no entry here throws KeyNotFoundException. The "dashboard" entry is
    /// overwritten on every workspace refresh.
    /// </summary>
    private readonly Dictionary<string, object> _sectionViews;
    /// <summary>
    /// The latest loaded data. Invoice lookups, duplication, template use and quick search all read
    /// from this in-memory copy, not from storage, so they only see changes after
    /// RefreshWorkspaceAsync replaces it.
    /// </summary>
    private DashboardSnapshot _snapshot;
    /// <summary>
    /// Not readonly because RefreshWorkspaceAsync builds a fresh dashboard around each new
    /// snapshot.
    /// </summary>
    private DashboardViewModel _dashboardViewModel;
    private readonly InvoiceEditorViewModel _invoiceEditorViewModel;
    private readonly CustomerManagementViewModel _customerManagementViewModel;
    private readonly ProductManagementViewModel _productManagementViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private SectionNavItemViewModel? _selectedSection;
    private bool _isQuickSearchOpen;
    private string _quickSearchText = string.Empty;
    private QuickSearchHit? _selectedQuickSearchHit;
    /// <summary>
    /// Placeholder only until the constructor selects the first section.
    /// </summary>
    private object _currentViewModel = new object();
    private string _currentSectionTitle = string.Empty;
    /// <summary>
    /// CloseQuickSearch restores this same text, so both strings must be kept in sync.
    /// </summary>
    private string _keyboardStatus = "Ctrl+K quick search · Ctrl+N new · Ctrl+S save";
    /// <summary>
    /// Starts true and is cleared only by DismissSplashAsync; nothing here sets it back.
    /// </summary>
    private bool _isSplashVisible = true;

    public MainViewModel(ProformaAppServices services, DashboardSnapshot snapshot)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        ArgumentNullException.ThrowIfNull(snapshot);

        _snapshot = snapshot;
        // The invoice editor receives RefreshDashboardAsync, which reloads the snapshot from the
        // workspace service itself. The other sections below receive RefreshWorkspaceAsync and
        // supply the snapshot they already loaded.
        _invoiceEditorViewModel = new InvoiceEditorViewModel(
            services.Invoices,
            services.Numbering,
            services.Documents,
            services.Products,
            services.Customers,
            services.DocumentTemplates,
            services.DocumentLifecycle,
            services.AppData,
            snapshot,
            invoice: null,
            refreshDashboard: RefreshDashboardAsync);
        _customerManagementViewModel = new CustomerManagementViewModel(services.Customers, services.Workspace, snapshot, RefreshWorkspaceAsync);
        _productManagementViewModel = new ProductManagementViewModel(services.Products, services.Workspace, services.AppData, snapshot, RefreshWorkspaceAsync);
        _settingsViewModel = new SettingsViewModel(services.Company, services.Workspace, services.Backup, services.AppData, snapshot, RefreshWorkspaceAsync);
        // The dashboard is built after the other section view models, because its callbacks act on
        // those fields.
        _dashboardViewModel = CreateDashboardViewModel(snapshot);
        // Reports is the only entry without a backing field. Save and CanSave fall through to
        // their default cases while it is shown.
        _sectionViews = new Dictionary<string, object>
        {
            ["dashboard"] = _dashboardViewModel,
            ["invoices"] = _invoiceEditorViewModel,
            ["customers"] = _customerManagementViewModel,
            ["products"] = _productManagementViewModel,
            ["reports"] = new ModulePlaceholderViewModel("Reports", "Summaries for invoices, customers, products, taxes, and monthly performance."),
            ["settings"] = _settingsViewModel
        };

        // Each key must match a _sectionViews key. Index 0 (dashboard) is the section selected at
        // startup.
        NavigationItems =
        [
            new SectionNavItemViewModel("dashboard", "DB", "Dashboard", "Home and quick actions"),
            new SectionNavItemViewModel("invoices", "IV", "Invoices", "Create and edit proforma invoices"),
            new SectionNavItemViewModel("customers", "CU", "Customers", "Addresses, contacts, and tax IDs"),
            new SectionNavItemViewModel("products", "PR", "Products", "Item catalog and pricing"),
            new SectionNavItemViewModel("reports", "RP", "Reports", "Sales and tax summaries"),
            new SectionNavItemViewModel("settings", "ST", "Settings", "Company profile and bank details"),
        ];

        QuickSearchResults = new ObservableCollection<QuickSearchHit>();
        NewProformaCommand = new AsyncRelayCommand(CreateNewInvoiceAsync);
        SaveCurrentCommand = new AsyncRelayCommand(SaveCurrentAsync, CanSaveCurrent);
        // Preview, export and duplicate mirror the invoice editor's own CanExecute whatever
        // section is active. Executing them first navigates to invoices.
        PreviewPdfCommand = new AsyncRelayCommand(PreviewPdfAsync, () => _invoiceEditorViewModel.PreviewPdfCommand.CanExecute(null));
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync, () => _invoiceEditorViewModel.ExportPdfCommand.CanExecute(null));
        FocusSearchCommand = new RelayCommand(FocusSearch);
        DuplicateCommand = new AsyncRelayCommand(DuplicateInvoiceAsync, () => _invoiceEditorViewModel.DuplicateCommand.CanExecute(null));
        OpenQuickSearchCommand = new RelayCommand(OpenQuickSearch);
        EscapeCommand = new RelayCommand(HandleEscape);
        AddItemCommand = new RelayCommand(AddItem, CanAddItem);
        ConfirmQuickSearchCommand = new RelayCommand(ConfirmQuickSearch, () => SelectedQuickSearchHit is not null);
        CloseQuickSearchCommand = new RelayCommand(CloseQuickSearch);
        BeginQuickCreateCustomerCommand = new RelayCommand(BeginQuickCreateCustomer);
        BeginQuickCreateProductCommand = new RelayCommand(BeginQuickCreateProduct);

        // Must come after every command is created: the setter calls RefreshKeyboardCommands,
        // which would hit null command properties if run earlier. The setter also fills
        // CurrentViewModel and CurrentSectionTitle.
        SelectedSection = NavigationItems[0];
    }

    public ObservableCollection<SectionNavItemViewModel> NavigationItems { get; }

    public ObservableCollection<QuickSearchHit> QuickSearchResults { get; }

    public AsyncRelayCommand NewProformaCommand { get; }

    public AsyncRelayCommand SaveCurrentCommand { get; }

    public AsyncRelayCommand PreviewPdfCommand { get; }

    public AsyncRelayCommand ExportPdfCommand { get; }

    public RelayCommand FocusSearchCommand { get; }

    public AsyncRelayCommand DuplicateCommand { get; }

    public RelayCommand OpenQuickSearchCommand { get; }

    public RelayCommand EscapeCommand { get; }

    public RelayCommand AddItemCommand { get; }

    public RelayCommand ConfirmQuickSearchCommand { get; }

    public RelayCommand CloseQuickSearchCommand { get; }

    public RelayCommand BeginQuickCreateCustomerCommand { get; }

    public RelayCommand BeginQuickCreateProductCommand { get; }

    /// <summary>
    /// Raised so the view can move keyboard focus to a section's own search box without this class
    /// knowing about controls.
    /// </summary>
    public event Action? FocusSectionSearchRequested;

    public event Action? FocusQuickSearchRequested;

    public SectionNavItemViewModel? SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Reselecting the section that is already selected does nothing, so the view and
            // commands are not refreshed.
            if (!SetProperty(ref _selectedSection, value))
            {
                return;
            }

            UpdateActiveSection();
            RefreshKeyboardCommands();
        }
    }

    public object CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public string CurrentSectionTitle
    {
        get => _currentSectionTitle;
        private set => SetProperty(ref _currentSectionTitle, value);
    }

    public bool IsQuickSearchOpen
    {
        get => _isQuickSearchOpen;
        private set
        {
            if (!SetProperty(ref _isQuickSearchOpen, value))
            {
                return;
            }

            ConfirmQuickSearchCommand.RaiseCanExecuteChanged();
        }
    }

    public string QuickSearchText
    {
        get => _quickSearchText;
        set
        {
            if (!SetProperty(ref _quickSearchText, value))
            {
                return;
            }

            // Each edit rebuilds the whole result list and moves the selection to the first hit.
            RefreshQuickSearchResults();
        }
    }

    public QuickSearchHit? SelectedQuickSearchHit
    {
        get => _selectedQuickSearchHit;
        set
        {
            if (!SetProperty(ref _selectedQuickSearchHit, value))
            {
                return;
            }

            ConfirmQuickSearchCommand.RaiseCanExecuteChanged();
        }
    }

    public string KeyboardStatus
    {
        get => _keyboardStatus;
        private set => SetProperty(ref _keyboardStatus, value);
    }

    public bool IsSplashVisible
    {
        get => _isSplashVisible;
        private set => SetProperty(ref _isSplashVisible, value);
    }

    /// <summary>
    /// Completes synchronously; the Task return only fits callers that await it.
    /// </summary>
    public Task DismissSplashAsync()
    {
        IsSplashVisible = false;
        return Task.CompletedTask;
    }

    public Task UpdateLastBackupDateAsync(DateTime value)
    {
        _settingsViewModel.UpdateLastBackupDate(value);
        return Task.CompletedTask;
    }

    public void ReportStatus(string message) => KeyboardStatus = message;

    /// <summary>
    /// Enter is offered in priority order: the editor's quick-add overlay, then quick search, then
    /// adding a line. Returning false lets the caller treat Enter normally. For example, if the
    /// overlay is open but the editor declines, false is returned even when quick search is also
    /// open.
    /// </summary>
    public bool TryHandleEnter()
    {
        if (_invoiceEditorViewModel.IsQuickAddOverlayOpen)
        {
            if (_invoiceEditorViewModel.TryHandleEnter())
            {
                return true;
            }

            return false;
        }

        if (IsQuickSearchOpen)
        {
            if (SelectedQuickSearchHit is not null)
            {
                ConfirmQuickSearch();
                return true;
            }

            return false;
        }

        // Enter adds an item only while the invoices section is selected and the editor is not
        // busy.
        if (CanAddItem() && SelectedSection?.Key == "invoices")
        {
            AddItem();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Called again on every refresh, so the dashboard always wraps the current snapshot while
    /// keeping the same callbacks.
    /// </summary>
    private DashboardViewModel CreateDashboardViewModel(DashboardSnapshot snapshot)
    {
        return new DashboardViewModel(
            snapshot,
            OpenInvoice,
            CreateNewInvoiceAsync,
            CreateNewCustomerFromDashboard,
            CreateNewProductFromDashboard,
            DuplicateLastInvoiceAsync,
            DuplicateInvoiceByNumberAsync,
            ImportCustomersFromDashboardAsync,
            ImportProductsFromDashboardAsync,
            UseDocumentTemplateAsync,
            DeleteDocumentTemplateAsync);
    }

    /// <summary>
    /// Matching uses exact, case-sensitive string equality. An unknown number does nothing, and
    /// there is no navigation and no status message.
    /// </summary>
    private void OpenInvoice(string invoiceNumber)
    {
        var invoice = _snapshot.Invoices.FirstOrDefault(item => item.InvoiceNumber == invoiceNumber);
        if (invoice is null)
        {
            return;
        }

        // The invoice is loaded before navigating, so the editor already shows it when the section
        // becomes visible.
        _invoiceEditorViewModel.LoadInvoice(invoice);
        SelectedSection = NavigationItems.First(section => section.Key == "invoices");
    }

    private async Task CreateNewInvoiceAsync()
    {
        // ConfigureAwait(true) resumes on the captured context so the bound property changes that
        // follow run on the UI thread. The same pattern is used throughout.
        await _invoiceEditorViewModel.CreateNewInvoiceAsync().ConfigureAwait(true);
        SelectedSection = NavigationItems.First(section => section.Key == "invoices");
        KeyboardStatus = "New proforma ready · Ctrl+S save · Enter add line · Ctrl+K find product";
        RefreshKeyboardCommands();
    }

    public Task StartNewProformaFromOnboardingAsync() => CreateNewInvoiceAsync();

    private void CreateNewCustomerFromDashboard()
    {
        // The section is switched first, then the section's own NewCommand starts a blank record.
        SelectedSection = NavigationItems.First(section => section.Key == "customers");
        _customerManagementViewModel.NewCommand.Execute(null);
        KeyboardStatus = "New customer · fill details · Ctrl+S save";
    }

    private void CreateNewProductFromDashboard()
    {
        SelectedSection = NavigationItems.First(section => section.Key == "products");
        _productManagementViewModel.NewCommand.Execute(null);
        KeyboardStatus = "New product · fill details · Ctrl+S save";
    }

    /// <summary>
    /// Picks the newest invoice by InvoiceDate and breaks ties by invoice number, descending and
    /// case-insensitive. For example, "PF-010" beats "PF-009" on the same date, because '1' sorts
    /// after '0'. With no invoices, only the status text changes.
    /// </summary>
    private async Task DuplicateLastInvoiceAsync()
    {
        var invoice = _snapshot.Invoices
            .OrderByDescending(invoice => invoice.InvoiceDate)
            .ThenByDescending(invoice => invoice.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (invoice is null)
        {
            KeyboardStatus = "No documents to duplicate yet";
            return;
        }

        await DuplicateInvoiceByNumberAsync(invoice.InvoiceNumber).ConfigureAwait(true);
    }

    /// <summary>
    /// Loads the source invoice into the editor, then runs the editor's DuplicateCommand. A number
    /// missing from the snapshot is reported in the status bar instead.
    /// </summary>
    private async Task DuplicateInvoiceByNumberAsync(string invoiceNumber)
    {
        var invoice = _snapshot.Invoices.FirstOrDefault(item => item.InvoiceNumber == invoiceNumber);
        if (invoice is null)
        {
            KeyboardStatus = $"Document {invoiceNumber} was not found";
            return;
        }

        _invoiceEditorViewModel.LoadInvoice(invoice);
        SelectedSection = NavigationItems.First(section => section.Key == "invoices");
        await _invoiceEditorViewModel.DuplicateCommand.ExecuteAsync().ConfigureAwait(true);
        KeyboardStatus = "Duplicated · change customer · Ctrl+S save";
        RefreshKeyboardCommands();
    }

    private async Task UseDocumentTemplateAsync(Guid templateId)
    {
        var template = _snapshot.DocumentTemplates.FirstOrDefault(item => item.Id == templateId);
        if (template is null)
        {
            KeyboardStatus = "Template was not found";
            return;
        }

        // Navigates before applying, so the template is applied while the invoices section is
        // showing.
        SelectedSection = NavigationItems.First(section => section.Key == "invoices");
        await _invoiceEditorViewModel.ApplyDocumentTemplateAsync(template).ConfigureAwait(true);
        KeyboardStatus = $"From template “{template.Name}” · confirm customer · Ctrl+S save";
        RefreshKeyboardCommands();
    }

    /// <summary>
    /// The delete and the reload that follows share one catch. A failure in either is reported as a
    /// status message and nothing is rethrown. On success the reload rebuilds the dashboard from
    /// fresh data.
    /// </summary>
    private async Task DeleteDocumentTemplateAsync(Guid templateId)
    {
        try
        {
            await _services.DocumentTemplates.DeleteAsync(templateId).ConfigureAwait(true);
            await RefreshDashboardAsync().ConfigureAwait(true);
            KeyboardStatus = "Template deleted";
        }
        catch (Exception exception)
        {
            KeyboardStatus = $"Could not delete template: {exception.Message}";
        }
    }

    /// <summary>
    /// Unlike DuplicateInvoiceByNumberAsync, no invoice is loaded first; the editor duplicates
    /// whatever it currently holds.
    /// </summary>
    private async Task DuplicateInvoiceAsync()
    {
        NavigateToInvoices();
        await _invoiceEditorViewModel.DuplicateCommand.ExecuteAsync().ConfigureAwait(true);
        KeyboardStatus = "Duplicated · change customer · Ctrl+S save";
        RefreshKeyboardCommands();
    }

    /// <summary>
    /// Execute is not awaited, so KeyboardStatus copies StatusMessage as it stands when Execute
    /// returns. The awaited completed task only gives the method an async body.
    /// </summary>
    private async Task ImportCustomersFromDashboardAsync()
    {
        SelectedSection = NavigationItems.First(section => section.Key == "customers");
        _customerManagementViewModel.ImportFromExcelCommand.Execute(null);
        KeyboardStatus = _customerManagementViewModel.StatusMessage;
        await Task.CompletedTask.ConfigureAwait(true);
    }

    private async Task ImportProductsFromDashboardAsync()
    {
        SelectedSection = NavigationItems.First(section => section.Key == "products");
        _productManagementViewModel.ImportFromExcelCommand.Execute(null);
        KeyboardStatus = _productManagementViewModel.StatusMessage;
        await Task.CompletedTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Dispatches on the active view model's type. On the dashboard or reports nothing is saved,
    /// but command states are still refreshed.
    /// </summary>
    private async Task SaveCurrentAsync()
    {
        switch (CurrentViewModel)
        {
            case InvoiceEditorViewModel:
                await _invoiceEditorViewModel.SaveCommand.ExecuteAsync().ConfigureAwait(true);
                break;
            case CustomerManagementViewModel:
                await _customerManagementViewModel.SaveCommand.ExecuteAsync().ConfigureAwait(true);
                break;
            case ProductManagementViewModel:
                await _productManagementViewModel.SaveCommand.ExecuteAsync().ConfigureAwait(true);
                break;
            case SettingsViewModel:
                await _settingsViewModel.SaveCommand.ExecuteAsync().ConfigureAwait(true);
                break;
        }

        RefreshKeyboardCommands();
    }

    /// <summary>
    /// Uses the same type mapping as SaveCurrentAsync. The default false keeps Ctrl+S disabled on
    /// the dashboard and reports.
    /// </summary>
    private bool CanSaveCurrent()
    {
        return CurrentViewModel switch
        {
            InvoiceEditorViewModel => _invoiceEditorViewModel.SaveCommand.CanExecute(null),
            CustomerManagementViewModel => _customerManagementViewModel.SaveCommand.CanExecute(null),
            ProductManagementViewModel => _productManagementViewModel.SaveCommand.CanExecute(null),
            SettingsViewModel => _settingsViewModel.SaveCommand.CanExecute(null),
            _ => false
        };
    }

    private async Task PreviewPdfAsync()
    {
        NavigateToInvoices();
        await _invoiceEditorViewModel.PreviewPdfCommand.ExecuteAsync().ConfigureAwait(true);
        RefreshKeyboardCommands();
    }

    private async Task ExportPdfAsync()
    {
        NavigateToInvoices();
        await _invoiceEditorViewModel.ExportPdfCommand.ExecuteAsync().ConfigureAwait(true);
        RefreshKeyboardCommands();
    }

    /// <summary>
    /// Customers and products have their own search boxes. Every other section, including none
    /// selected, opens the global quick search.
    /// </summary>
    private void FocusSearch()
    {
        if (SelectedSection?.Key is "customers" or "products")
        {
            FocusSectionSearchRequested?.Invoke();
            KeyboardStatus = "Search focused · Esc clears";
            return;
        }

        OpenQuickSearch();
    }

    private void OpenQuickSearch()
    {
        IsQuickSearchOpen = true;
        // The setter only rebuilds results when the text actually changes. The explicit refresh
        // below fills the list even when the text was already empty. An empty query matches
        // everything, so up to 12 of each kind are listed.
        QuickSearchText = string.Empty;
        RefreshQuickSearchResults();
        FocusQuickSearchRequested?.Invoke();
        KeyboardStatus = "Quick search · Enter select · Esc close";
    }

    /// <summary>
    /// Clears the text, selection and results, and restores the default hint.
    /// </summary>
    private void CloseQuickSearch()
    {
        IsQuickSearchOpen = false;
        QuickSearchText = string.Empty;
        SelectedQuickSearchHit = null;
        QuickSearchResults.Clear();
        KeyboardStatus = "Ctrl+K quick search · Ctrl+N new · Ctrl+S save";
    }

    /// <summary>
    /// Escape is consumed by the first applicable step: close quick-add, close quick search, clear
    /// the customer search, or clear the product search. If none applies, nothing changes.
    /// </summary>
    private void HandleEscape()
    {
        if (_invoiceEditorViewModel.TryHandleEscape())
        {
            KeyboardStatus = "Closed quick-add";
            return;
        }

        if (IsQuickSearchOpen)
        {
            CloseQuickSearch();
            return;
        }

        if (CurrentViewModel is CustomerManagementViewModel && !string.IsNullOrWhiteSpace(_customerManagementViewModel.SearchText))
        {
            _customerManagementViewModel.SearchText = string.Empty;
            KeyboardStatus = "Search cleared";
            return;
        }

        if (CurrentViewModel is ProductManagementViewModel && !string.IsNullOrWhiteSpace(_productManagementViewModel.SearchText))
        {
            _productManagementViewModel.SearchText = string.Empty;
            KeyboardStatus = "Search cleared";
        }
    }

    private void AddItem()
    {
        NavigateToInvoices();
        _invoiceEditorViewModel.OpenProductPicker();
        KeyboardStatus = "Add item · search or create product";
        RefreshKeyboardCommands();
    }

    /// <summary>
    /// Adding lines is blocked only while the invoice editor reports it is busy.
    /// </summary>
    private bool CanAddItem() => !_invoiceEditorViewModel.IsBusy;

    private void ConfirmQuickSearch()
    {
        if (SelectedQuickSearchHit is null)
        {
            return;
        }

        // The hit is captured before CloseQuickSearch, because closing sets SelectedQuickSearchHit
        // to null.
        var hit = SelectedQuickSearchHit;
        CloseQuickSearch();

        // The payload type is what RefreshQuickSearchHits stores for each kind: an invoice number
        // string for documents, and the Customer or Product object otherwise. A payload that does
        // not match its kind is silently ignored.
        switch (hit.Kind)
        {
            case QuickSearchKind.Document:
                if (hit.Payload is string invoiceNumber)
                {
                    OpenInvoice(invoiceNumber);
                    KeyboardStatus = $"Opened {invoiceNumber}";
                }

                break;
            case QuickSearchKind.Customer:
                if (hit.Payload is Customer customer)
                {
                    // A customer hit assigns that customer to the invoice being edited rather than
                    // opening customer management.
                    NavigateToInvoices();
                    _invoiceEditorViewModel.SelectCustomer(customer);
                    KeyboardStatus = $"Customer: {customer.Name}";
                }

                break;
            case QuickSearchKind.Product:
                if (hit.Payload is Product product)
                {
                    NavigateToInvoices();
                    _invoiceEditorViewModel.AddProductLine(product);
                    KeyboardStatus = $"Added product {product.ItemCode}";
                }

                break;
        }

        RefreshKeyboardCommands();
    }

    private void BeginQuickCreateCustomer()
    {
        // The query is read before CloseQuickSearch clears QuickSearchText. A blank query is
        // passed as null.
        string query = QuickSearchText.Trim();
        CloseQuickSearch();
        NavigateToInvoices();
        _invoiceEditorViewModel.OpenCreateCustomer(string.IsNullOrWhiteSpace(query) ? null : query);
        KeyboardStatus = "Create customer on invoice";
    }

    private void BeginQuickCreateProduct()
    {
        string query = QuickSearchText.Trim();
        CloseQuickSearch();
        NavigateToInvoices();
        _invoiceEditorViewModel.OpenCreateProduct(string.IsNullOrWhiteSpace(query) ? null : query);
        KeyboardStatus = "Create product on invoice";
    }

    /// <summary>
    /// Builds at most 36 hits in a fixed order: up to 12 documents (newest first, same tie-break as
    /// DuplicateLastInvoiceAsync), then 12 customers by name, then 12 products by item code. The
    /// first hit is then selected so Enter confirms it.
    /// </summary>
    private void RefreshQuickSearchResults()
    {
        QuickSearchResults.Clear();
        var query = QuickSearchText.Trim();

        var invoices = _snapshot.Invoices
            .Where(invoice => Matches(query, invoice.InvoiceNumber, invoice.Customer.Name, invoice.Customer.GstNumber, invoice.Notes, invoice.Status.ToString()))
            .OrderByDescending(invoice => invoice.InvoiceDate)
            .ThenByDescending(invoice => invoice.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .Take(12);

        foreach (var invoice in invoices)
        {
            QuickSearchResults.Add(new QuickSearchHit(
                QuickSearchKind.Document,
                invoice.InvoiceNumber,
                invoice.InvoiceNumber,
                $"{invoice.Customer.Name} · {invoice.InvoiceDate:dd MMM yyyy} · {invoice.Status} · {invoice.GrandTotal:N2}",
                invoice.InvoiceNumber));
        }

        var customers = _snapshot.Customers
            .Where(customer => Matches(query, customer.Name, customer.GstNumber, customer.PhoneNumber, customer.Email))
            .OrderBy(customer => customer.Name)
            .Take(12);

        foreach (var customer in customers)
        {
            QuickSearchResults.Add(new QuickSearchHit(
                QuickSearchKind.Customer,
                customer.Id.ToString("N"),
                customer.Name,
                $"{customer.BillingAddress.City} · GST {customer.GstNumber ?? "—"}",
                customer));
        }

        var products = _snapshot.Products
            .Where(product => Matches(query, product.ItemCode, product.Name, product.Description, product.HsnCode, product.Barcode))
            .OrderBy(product => product.ItemCode)
            .Take(12);

        foreach (var product in products)
        {
            QuickSearchResults.Add(new QuickSearchHit(
                QuickSearchKind.Product,
                product.ItemCode,
                $"{product.ItemCode} — {product.Name}",
                $"{product.Unit} · {product.Rate:N2} · GST {product.TotalGstPercent:N0}%",
                product));
        }

        // Null when nothing matches, which disables ConfirmQuickSearchCommand through the property
        // setter.
        SelectedQuickSearchHit = QuickSearchResults.FirstOrDefault();
    }

    /// <summary>
    /// A blank query matches every record. Otherwise a record matches when any non-blank field
    /// contains the query, ignoring case; for example "abc" matches a name "ABC Traders". Null
    /// fields never match.
    /// </summary>
    private static bool Matches(string query, params string?[] values)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return values.Any(value => !string.IsNullOrWhiteSpace(value) &&
            value.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void NavigateToInvoices()
    {
        SelectedSection = NavigationItems.First(section => section.Key == "invoices");
    }

    /// <summary>
    /// The CanExecute delegates read state on other objects that does not raise notifications here,
    /// so this is called after every action that may change it.
    /// </summary>
    private void RefreshKeyboardCommands()
    {
        SaveCurrentCommand.RaiseCanExecuteChanged();
        PreviewPdfCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
        DuplicateCommand.RaiseCanExecuteChanged();
        AddItemCommand.RaiseCanExecuteChanged();
        ConfirmQuickSearchCommand.RaiseCanExecuteChanged();
    }

    private void UpdateActiveSection()
    {
        // A null selection leaves the current view and title unchanged.
        if (SelectedSection is null)
        {
            return;
        }

        CurrentViewModel = _sectionViews[SelectedSection.Key];
        // The dashboard is titled "Home"; every other section uses its navigation title.
        CurrentSectionTitle = SelectedSection.Key == "dashboard" ? "Home" : SelectedSection.Title;
    }

    /// <summary>
    /// Reloads the snapshot from the workspace service, then applies it the same way child view
    /// models do.
    /// </summary>
    private async Task RefreshDashboardAsync()
    {
        DashboardSnapshot snapshot = await _services.Workspace.LoadSnapshotAsync().ConfigureAwait(true);
        await RefreshWorkspaceAsync(snapshot).ConfigureAwait(true);
    }

    private Task RefreshWorkspaceAsync(DashboardSnapshot snapshot)
    {
        // The snapshot and dashboard are replaced before the children are updated.
        // UpdateActiveSection below re-reads the dictionary, so a visible dashboard is swapped for
        // the new instance.
        _snapshot = snapshot;
        _dashboardViewModel = CreateDashboardViewModel(snapshot);
        _sectionViews["dashboard"] = _dashboardViewModel;
        _invoiceEditorViewModel.UpdateSnapshot(snapshot);
        // The current customer Id and product ItemCode are passed back so each list can keep its
        // selection across the reload.
        _customerManagementViewModel.LoadSnapshot(snapshot, _customerManagementViewModel.SelectedCustomer?.Id);
        _productManagementViewModel.LoadSnapshot(snapshot, preferredSelectedItemCode: _productManagementViewModel.SelectedProduct?.ItemCode, clearMessage: false);
        _settingsViewModel.LoadCompany(snapshot.Company);
        // Open quick search results are rebuilt so they stop pointing at the old snapshot's
        // objects.
        if (IsQuickSearchOpen)
        {
            RefreshQuickSearchResults();
        }
        UpdateActiveSection();
        RefreshKeyboardCommands();
        return Task.CompletedTask;
    }
}
