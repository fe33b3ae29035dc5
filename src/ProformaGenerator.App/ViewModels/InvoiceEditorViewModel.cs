/*
 * Drives the proforma invoice editor screen. It holds one invoice as bindable properties and
 * line-item view models, and turns that state into a ProformaInvoice for saving, duplicating, PDF
 * generation and templates. Totals and command availability are refreshed as fields and lines
 * change. Data arrives from a DashboardSnapshot in the constructor and in UpdateSnapshot, and
 * leaves through the injected services, usually followed by the refresh callback. Two kinds of
 * state sit side by side: the selection in the bound lists, and a document snapshot
 * (_documentCustomer, _documentCompany) that is what actually goes into the invoice. Product
 * picking, quick product and customer creation, save-as-template and in-app PDF preview are
 * overlays that share IsQuickAddOverlayOpen and the Escape/Enter handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;
using Microsoft.Win32;

namespace ProformaGenerator.App.ViewModels;

public sealed class InvoiceEditorViewModel : ViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly INumberingService _numberingService;
    private readonly IDocumentService _documentService;
    private readonly IProductService _productService;
    private readonly ICustomerService _customerService;
    private readonly IDocumentTemplateService _documentTemplateService;
    private readonly IDocumentLifecycleService _documentLifecycle;
    private readonly ProformaAppDataPaths _appData;
    /// <summary>
    /// Awaited after saves, deletes, template saves and quick creation so the host can reload its
    /// data; the editor never reads its result.
    /// </summary>
    private readonly Func<Task> _refreshDashboard;
    /// <summary>
    /// The current settings company from the latest snapshot; new drafts, terms defaults, the
    /// quick-customer default state and the terms document path come from here.
    /// </summary>
    private CompanyProfile _company;
    /// <summary>
    /// The company embedded in the invoice being edited; a loaded invoice keeps its stored company,
    /// and UpdateSnapshot replaces it with the settings company only while the invoice is unsaved.
    /// </summary>
    private CompanyProfile _documentCompany;
    /// <summary>
    /// The customer written into the invoice by BuildInvoice; it can differ from SelectedCustomer,
    /// e.g. a loaded invoice whose customer is missing from the list leaves SelectedCustomer null
    /// while this keeps the stored customer.
    /// </summary>
    private Customer? _documentCustomer;
    /// <summary>
    /// While true, setting SelectedCustomer only moves the list selection and leaves
    /// _documentCustomer alone, so reloading or resyncing cannot swap a stored customer snapshot
    /// for the catalog copy.
    /// </summary>
    private bool _syncingCustomerSelection;
    /// <summary>
    /// Catalog handed to every line-item view model and used for item-code validation and code
    /// suggestions; Products is the name-sorted bindable copy of it.
    /// </summary>
    private IReadOnlyList<Product> _products;
    private string _invoiceNumber = string.Empty;
    private Customer? _selectedCustomer;
    private InvoiceLineItemEditorViewModel? _selectedLineItem;
    private DateTime _invoiceDate;
    private string _selectedCurrencyCode = "INR";
    private DocumentStatus _selectedStatus;
    private decimal _freight;
    private decimal _insurance;
    private decimal _otherCharges;
    private string _notes = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// True once the current number is known to be persisted (loaded or saved); it gates Delete and
    /// decides how UpdateSnapshot treats a number missing from the new snapshot.
    /// </summary>
    private bool _isSavedInvoice;
    private DateTime? _validUntil;
    /// <summary>
    /// Takes the first catalog entry, so ProformaTemplateCatalog.All must hold at least one option
    /// before this view model is created.
    /// </summary>
    private ProformaTemplateOption _selectedTemplate = ProformaTemplateCatalog.All[0];
    private string _poReference = string.Empty;
    private string _salesperson = string.Empty;
    private bool _includeProductPhotos = false;
    private bool _attachTermsDocument = false;
    private string _termsAndConditions = string.Empty;
    private bool _isPdfPreviewOpen;
    private string? _pdfPreviewPath;
    private string _pdfPreviewTitle = "Document preview";
    /// <summary>
    /// Remembers whether the create-product form was opened from the picker, so Escape returns
    /// there instead of closing the overlay.
    /// </summary>
    private bool _returnToProductPickerAfterCreate;
    private bool _isProductPickerOpen;
    private bool _isProductCreateOpen;
    private bool _isCustomerCreateOpen;
    private string _productPickerSearch = string.Empty;
    private Product? _selectedPickerProduct;
    private string _quickProductCode = string.Empty;
    private string _quickProductName = string.Empty;
    private string _quickProductHsn = string.Empty;
    /// <summary>
    /// Quick-product inputs are strings because they bind to text boxes; rate and GST are parsed
    /// only in CanSaveQuickProduct and SaveQuickProductAsync.
    /// </summary>
    private string _quickProductUnit = "Nos";
    private string _quickProductRate = "0";
    private string _quickProductGst = "18";
    private string _quickCustomerName = string.Empty;
    private string _quickCustomerPhone = string.Empty;
    private string _quickCustomerEmail = string.Empty;
    private string _quickCustomerGst = string.Empty;
    private string _quickCustomerLine1 = string.Empty;
    private string _quickCustomerCity = string.Empty;
    private string _quickCustomerState = string.Empty;
    private string _quickCustomerPostal = string.Empty;
    private bool _isSaveAsTemplateOpen;
    private string _templateName = string.Empty;
    private string _templateDescription = string.Empty;

    public InvoiceEditorViewModel(
        IInvoiceService invoiceService,
        INumberingService numberingService,
        IDocumentService documentService,
        IProductService productService,
        ICustomerService customerService,
        IDocumentTemplateService documentTemplateService,
        IDocumentLifecycleService documentLifecycle,
        ProformaAppDataPaths appData,
        DashboardSnapshot snapshot,
        ProformaInvoice? invoice,
        Func<Task> refreshDashboard)
    {
        _invoiceService = invoiceService ?? throw new ArgumentNullException(nameof(invoiceService));
        _numberingService = numberingService ?? throw new ArgumentNullException(nameof(numberingService));
        _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
        _productService = productService ?? throw new ArgumentNullException(nameof(productService));
        _customerService = customerService ?? throw new ArgumentNullException(nameof(customerService));
        _documentTemplateService = documentTemplateService ?? throw new ArgumentNullException(nameof(documentTemplateService));
        _documentLifecycle = documentLifecycle ?? throw new ArgumentNullException(nameof(documentLifecycle));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));
        _refreshDashboard = refreshDashboard;
        // The document company starts equal to the settings company; LoadInvoice below replaces it
        // when an invoice is shown.
        _company = snapshot.Company;
        _documentCompany = snapshot.Company;
        // ToArray takes a private copy, so the catalog only changes through UpdateSnapshot or
        // IncorporateNewProductAsync.
        _products = snapshot.Products.ToArray();
        Customers = new ObservableCollection<Customer>(snapshot.Customers.OrderBy(customer => customer.Name));
        Products = new ObservableCollection<Product>(_products.OrderBy(product => product.Name));
        // Fixed picker choices; a loaded invoice with another code still keeps it in
        // SelectedCurrencyCode and in the formatted totals.
        CurrencyOptions = new[] { "INR", "USD", "EUR", "GBP", "AED" };
        StatusOptions = Enum.GetValues<DocumentStatus>();
        LineItems = new ObservableCollection<InvoiceLineItemEditorViewModel>();
        // Subscribed before any invoice is loaded so every line added by SetLineItems is watched
        // and totals follow edits.
        LineItems.CollectionChanged += LineItemsCollectionChanged;

        // The Initialize calls and command construction must come before LoadInvoice: setters such
        // as SelectedCustomer, InvoiceDate and IsPdfPreviewOpen call RaiseCanExecuteChanged on
        // these commands and would fail on a null command.
        InitializeQuickAddCommands();
        InitializeTemplateCommands();
        InitializePdfPreviewCommands();

        AddLineCommand = new RelayCommand(() => OpenProductPicker(), () => !IsBusy);
        RemoveSelectedLineCommand = new RelayCommand(RemoveSelectedLine, () => !IsBusy && SelectedLineItem is not null);
        NewInvoiceCommand = new AsyncRelayCommand(CreateNewInvoiceAsync, () => !IsBusy);
        SaveCommand = new AsyncRelayCommand(SaveInvoiceAsync, CanSaveInvoice);
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync, CanExportPdf);
        PreviewPdfCommand = new AsyncRelayCommand(PreviewPdfAsync, CanExportPdf);
        DuplicateCommand = new AsyncRelayCommand(DuplicateInvoiceAsync, CanDuplicateInvoice);
        DeleteCommand = new AsyncRelayCommand(DeleteInvoiceAsync, CanDeleteInvoice);

        // An explicit invoice wins; otherwise the snapshot invoice with the latest InvoiceDate is
        // opened; with none, the editor stays empty with a hint.
        if (invoice is not null)
        {
            LoadInvoice(invoice);
        }
        else if (snapshot.Invoices.Count > 0)
        {
            LoadInvoice(snapshot.Invoices.OrderByDescending(item => item.InvoiceDate).First());
        }
        else
        {
            StatusMessage = "No invoices yet. Click New invoice to begin.";
        }
    }

    public string SectionTitle => "Proforma Invoice Editor";

    /// <summary>
    /// Uses the document customer, not the list selection, so it names the customer that will
    /// actually be saved.
    /// </summary>
    public string HeaderSubtitle =>
        !string.IsNullOrWhiteSpace(InvoiceNumber)
            ? $"Editing {InvoiceNumber} for {_documentCustomer?.Name ?? "unassigned customer"}"
            : "Create a new proforma invoice";

    public string SaveButtonLabel => "Save invoice";

    public string CompanyName => _documentCompany.Name;

    public string InvoiceNumber
    {
        get => _invoiceNumber;
        // HeaderSubtitle is computed from InvoiceNumber, so it needs its own notification whenever
        // the number changes.
        private set
        {
            if (!SetProperty(ref _invoiceNumber, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(HeaderSubtitle));
        }
    }

    public ObservableCollection<Customer> Customers { get; }

    public ObservableCollection<Product> Products { get; }

    public IReadOnlyList<string> CurrencyOptions { get; }

    public IReadOnlyList<DocumentStatus> StatusOptions { get; }

    public IReadOnlyList<ProformaTemplateOption> TemplateOptions => ProformaTemplateCatalog.All;

    public ObservableCollection<InvoiceLineItemEditorViewModel> LineItems { get; }

    public bool IsBusy
    {
        get => _isBusy;
        // Most commands check !IsBusy in their can-execute predicates, so each one is told to
        // re-query whenever the flag flips.
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            AddLineCommand.RaiseCanExecuteChanged();
            RemoveSelectedLineCommand.RaiseCanExecuteChanged();
            NewInvoiceCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
            PreviewPdfCommand.RaiseCanExecuteChanged();
            DuplicateCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            OpenSaveAsTemplateCommand.RaiseCanExecuteChanged();
        }
    }

    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        // A null selection never clears _documentCustomer, so deselecting in the picker keeps the
        // last chosen customer on the document.
        set
        {
            if (!SetProperty(ref _selectedCustomer, value))
            {
                return;
            }

            // Outside a sync, picking a list customer makes it the document customer.
            if (!_syncingCustomerSelection && value is not null)
            {
                _documentCustomer = value;
            }

            RaisePropertyChanged(nameof(HeaderSubtitle));
            RaisePropertyChanged(nameof(CustomerAddressText));
            SaveCommand.RaiseCanExecuteChanged();
            DuplicateCommand.RaiseCanExecuteChanged();
        }
    }

    public InvoiceLineItemEditorViewModel? SelectedLineItem
    {
        get => _selectedLineItem;
        set
        {
            if (!SetProperty(ref _selectedLineItem, value))
            {
                return;
            }

            RemoveSelectedLineCommand.RaiseCanExecuteChanged();
        }
    }

    public DateTime InvoiceDate
    {
        get => _invoiceDate;
        set
        {
            if (SetProperty(ref _invoiceDate, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SelectedCurrencyCode
    {
        get => _selectedCurrencyCode;
        // Formatted totals start with the currency code, so a currency change reissues all total
        // notifications.
        set
        {
            if (SetProperty(ref _selectedCurrencyCode, value))
            {
                RecalculateTotals();
            }
        }
    }

    public DocumentStatus SelectedStatus
    {
        get => _selectedStatus;
        set => SetProperty(ref _selectedStatus, value);
    }

    public decimal Freight
    {
        get => _freight;
        // Charges feed ChargeTotal and GrandTotal, which have no backing fields and rely on
        // RecalculateTotals to notify.
        set
        {
            if (SetProperty(ref _freight, value))
            {
                RecalculateTotals();
            }
        }
    }

    public decimal Insurance
    {
        get => _insurance;
        set
        {
            if (SetProperty(ref _insurance, value))
            {
                RecalculateTotals();
            }
        }
    }

    public decimal OtherCharges
    {
        get => _otherCharges;
        set
        {
            if (SetProperty(ref _otherCharges, value))
            {
                RecalculateTotals();
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public ProformaTemplateOption SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (!SetProperty(ref _selectedTemplate, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(SelectedTemplateDescription));
        }
    }

    public DateTime? ValidUntil
    {
        get => _validUntil;
        set => SetProperty(ref _validUntil, value);
    }

    public string PoReference
    {
        get => _poReference;
        set => SetProperty(ref _poReference, value);
    }

    public string Salesperson
    {
        get => _salesperson;
        set => SetProperty(ref _salesperson, value);
    }

    public bool IncludeProductPhotos
    {
        get => _includeProductPhotos;
        set => SetProperty(ref _includeProductPhotos, value);
    }

    public bool AttachTermsDocument
    {
        get => _attachTermsDocument;
        set => SetProperty(ref _attachTermsDocument, value);
    }

    /// <summary>
    /// Checked against the disk on every read, so a deleted or moved terms file makes the option
    /// unavailable without a settings change.
    /// </summary>
    public bool HasTermsDocument =>
        !string.IsNullOrWhiteSpace(_company.TermsDocumentPath)
        && File.Exists(_company.TermsDocumentPath);

    public string TermsDocumentFileName =>
        HasTermsDocument
            ? Path.GetFileName(_company.TermsDocumentPath!)
            : "No terms document uploaded in Settings";

    public string TermsAndConditions
    {
        get => _termsAndConditions;
        set => SetProperty(ref _termsAndConditions, value);
    }

    public string SelectedTemplateDescription => SelectedTemplate.Description;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Lets outside code show a message; null becomes an empty message.
    /// </summary>
    public void ReportStatus(string message)
    {
        StatusMessage = message ?? string.Empty;
    }

    /// <summary>
    /// Totals are summed from the lines on each read. Example: lines with taxable 1000 and 500 and
    /// tax 180 and 90 plus freight 100 give Subtotal 1500, TaxTotal 270, ChargeTotal 100 and
    /// GrandTotal 1870.
    /// </summary>
    public decimal Subtotal => LineItems.Sum(lineItem => lineItem.TaxableAmount);

    public decimal TaxTotal => LineItems.Sum(lineItem => lineItem.TaxAmount);

    public decimal ChargeTotal => Freight + Insurance + OtherCharges;

    public decimal GrandTotal => Subtotal + TaxTotal + ChargeTotal;

    public string FormattedSubtotal => FormatAmount(Subtotal);

    public string FormattedTaxTotal => FormatAmount(TaxTotal);

    public string FormattedChargeTotal => FormatAmount(ChargeTotal);

    public string FormattedGrandTotal => FormatAmount(GrandTotal);

    /// <summary>
    /// Shows the document customer's billing address, so a loaded invoice shows its stored address
    /// even when the list entry differs.
    /// </summary>
    public string CustomerAddressText =>
        _documentCustomer is null
            ? "No customer selected"
            : FormatAddress(_documentCustomer.BillingAddress);

    /// <summary>
    /// Singular only for exactly one: 1 gives "1 line item", 0 gives "0 line items".
    /// </summary>
    public string LineCountText => $"{LineItems.Count} line item{(LineItems.Count == 1 ? string.Empty : "s")}";

    public RelayCommand AddLineCommand { get; }

    public RelayCommand RemoveSelectedLineCommand { get; }

    public AsyncRelayCommand NewInvoiceCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand ExportPdfCommand { get; }

    public AsyncRelayCommand PreviewPdfCommand { get; }

    public AsyncRelayCommand DuplicateCommand { get; }

    public AsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Copies a stored invoice into the editor and marks it saved. Scalar fields go first, then the
    /// company and customer snapshots, then the lines. Commands are refreshed last so Delete and
    /// Duplicate reflect the new saved state.
    /// </summary>
    public void LoadInvoice(ProformaInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        InvoiceNumber = invoice.InvoiceNumber;
        // The stored DateOnly becomes midnight of that day for the date picker; BuildInvoice
        // converts it back.
        InvoiceDate = invoice.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        SelectedCurrencyCode = string.IsNullOrWhiteSpace(invoice.CurrencyCode) ? "INR" : invoice.CurrencyCode;
        SelectedStatus = invoice.Status;
        Freight = invoice.Freight;
        Insurance = invoice.Insurance;
        OtherCharges = invoice.OtherCharges;
        Notes = invoice.Notes ?? string.Empty;
        // Blank invoice terms fall back to the invoice's own company terms, not to the current
        // settings terms.
        TermsAndConditions = string.IsNullOrWhiteSpace(invoice.TermsAndConditions)
            ? invoice.Company.TermsAndConditions ?? string.Empty
            : invoice.TermsAndConditions;
        _documentCompany = invoice.Company;
        _documentCustomer = invoice.Customer;
        // The stored customer is set first, and the flag keeps the list match below from replacing
        // it; with no list match the selection becomes null while the document keeps the stored
        // customer.
        _syncingCustomerSelection = true;
        try
        {
            SelectedCustomer = Customers.FirstOrDefault(customer => customer.Id == invoice.Customer.Id);
        }
        finally
        {
            _syncingCustomerSelection = false;
        }

        RaisePropertyChanged(nameof(CompanyName));
        RaisePropertyChanged(nameof(CustomerAddressText));
        RaisePropertyChanged(nameof(HeaderSubtitle));
        SetLineItems(invoice.Items);
        // Set after SetLineItems so the invoice counts as persisted only once fully loaded.
        _isSavedInvoice = true;
        StatusMessage = $"Loaded {invoice.InvoiceNumber}.";
        RecalculateTotals();
        DeleteCommand.RaiseCanExecuteChanged();
        DuplicateCommand.RaiseCanExecuteChanged();
        PreviewPdfCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Starts an unsaved draft dated today with the next number from the numbering service, default
    /// currency and charges, the settings company and terms, and the first listed customer.
    /// ValidUntil, PoReference and Salesperson keep their current values.
    /// </summary>
    public async Task CreateNewInvoiceAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var invoiceDate = DateOnly.FromDateTime(DateTime.Today);
            // ConfigureAwait(true) returns to the calling thread so the bound property setters
            // below run where the UI expects them.
            var invoiceNumber = await _numberingService.GetNextInvoiceNumberAsync(invoiceDate).ConfigureAwait(true);
            InvoiceNumber = invoiceNumber;
            InvoiceDate = DateTime.Today;
            SelectedCurrencyCode = "INR";
            SelectedStatus = DocumentStatus.Draft;
            Freight = 0m;
            Insurance = 0m;
            OtherCharges = 0m;
            Notes = string.Empty;
            TermsAndConditions = _company.TermsAndConditions ?? string.Empty;
            AttachTermsDocument = false;
            _documentCompany = _company;
            SelectedCustomer = Customers.FirstOrDefault();
            RaisePropertyChanged(nameof(CompanyName));
            // The draft starts with one line: the first catalog product, or a placeholder when the
            // catalog is empty.
            var seedItem = CreateSeedLineItem();
            SetLineItems(new[] { seedItem.ToDomain() });
            SelectedLineItem = LineItems.FirstOrDefault();
            _isSavedInvoice = false;
            StatusMessage = $"New draft {invoiceNumber} ready.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not create invoice: {exception.Message}";
        }
        finally
        {
            // Delete, Duplicate, Preview, Export and Save also depend on _isSavedInvoice and the
            // invoice number, which IsBusy alone does not cover, so they are re-queried
            // explicitly.
            IsBusy = false;
            DeleteCommand.RaiseCanExecuteChanged();
            DuplicateCommand.RaiseCanExecuteChanged();
            PreviewPdfCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Copies the current document into a new unsaved draft with a fresh number, today's date and
    /// Draft status, keeping currency, charges, notes, terms, company, customer and lines. Unknown
    /// item codes stop it before anything changes.
    /// </summary>
    public async Task DuplicateInvoiceAsync()
    {
        if (!CanDuplicateInvoice())
        {
            StatusMessage = "Load or create an invoice before duplicating.";
            return;
        }

        if (!ValidateLineItemProducts(out var productMessage))
        {
            StatusMessage = productMessage;
            return;
        }

        IsBusy = true;
        try
        {
            // The source is captured before any field is overwritten, so all later copies read the
            // original values.
            var source = BuildInvoice();
            var invoiceDate = DateOnly.FromDateTime(DateTime.Today);
            var invoiceNumber = await _numberingService.GetNextInvoiceNumberAsync(invoiceDate).ConfigureAwait(true);

            InvoiceNumber = invoiceNumber;
            InvoiceDate = DateTime.Today;
            SelectedStatus = DocumentStatus.Draft;
            SelectedCurrencyCode = source.CurrencyCode;
            Freight = source.Freight;
            Insurance = source.Insurance;
            OtherCharges = source.OtherCharges;
            Notes = source.Notes ?? string.Empty;
            TermsAndConditions = string.IsNullOrWhiteSpace(source.TermsAndConditions)
                ? _company.TermsAndConditions ?? string.Empty
                : source.TermsAndConditions;
            _documentCompany = source.Company;
            _documentCustomer = source.Customer;
            _syncingCustomerSelection = true;
            try
            {
                // Selects the source customer's list entry, or falls back to the first customer so
                // the picker shows something to change.
                SelectedCustomer = Customers.FirstOrDefault(customer => customer.Id == source.Customer.Id)
                    ?? Customers.FirstOrDefault();
            }
            finally
            {
                _syncingCustomerSelection = false;
            }

            // A matching id keeps the source's stored customer snapshot. A fallback customer
            // becomes the document customer. With an empty list the source customer stays.
            if (SelectedCustomer is not null && SelectedCustomer.Id == source.Customer.Id)
            {
                _documentCustomer = source.Customer;
            }
            else if (SelectedCustomer is not null)
            {
                _documentCustomer = SelectedCustomer;
            }

            RaisePropertyChanged(nameof(CompanyName));
            RaisePropertyChanged(nameof(CustomerAddressText));
            SetLineItems(source.Items);
            SelectedLineItem = LineItems.FirstOrDefault();
            _isSavedInvoice = false;
            // Records the duplication against both the new and the source number; a failure here
            // lands in the catch after the editor is already switched to the new draft.
            await _documentLifecycle.RecordDuplicatedAsync(invoiceNumber, source.InvoiceNumber).ConfigureAwait(true);
            StatusMessage =
                $"Duplicated from {source.InvoiceNumber} → {invoiceNumber}. " +
                "Change the customer, then save (Ctrl+S).";
            RecalculateTotals();
            FocusCustomerRequested?.Invoke();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not duplicate invoice: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            DeleteCommand.RaiseCanExecuteChanged();
            DuplicateCommand.RaiseCanExecuteChanged();
            PreviewPdfCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Raised after duplicate so the UI can focus the customer picker.</summary>
    public event Action? FocusCustomerRequested;

    /// <summary>
    /// Resolves the customer by Id to the instance held in Customers, so the bound selection always
    /// points at a list element; a customer not in the list leaves the selection unchanged.
    /// </summary>
    public void SelectCustomer(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var match = Customers.FirstOrDefault(item => item.Id == customer.Id);
        if (match is null)
        {
            StatusMessage = $"Customer '{customer.Name}' is not in the list.";
            return;
        }

        SelectedCustomer = match;
        StatusMessage = $"Customer set to {match.Name}.";
    }

    /// <summary>
    /// Adds a catalog product as a new line after the selected one and selects it; ignored while
    /// busy.
    /// </summary>
    public void AddProductLine(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);

        if (IsBusy)
        {
            return;
        }

        var lineItem = InvoiceLineItemEditorViewModel.FromProduct(product, _products);
        // Example: with three lines and the second selected (index 1) the new line goes to index
        // 2; with nothing selected it is appended. A selected line no longer in the list gives
        // IndexOf -1, so the new line goes first.
        var insertIndex = SelectedLineItem is null ? LineItems.Count : LineItems.IndexOf(SelectedLineItem) + 1;
        LineItems.Insert(insertIndex, lineItem);
        SelectedLineItem = lineItem;
        RecalculateTotals();
        SaveCommand.RaiseCanExecuteChanged();
        StatusMessage = $"Added {product.ItemCode} — {product.Name}.";
    }

    /// <summary>
    /// Applies a fresh snapshot: catalog, customers and company are replaced, then the editor
    /// either reloads the current invoice, moves to another one, or keeps its unsaved draft with
    /// lines rebuilt against the new catalog.
    /// </summary>
    public void UpdateSnapshot(DashboardSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        _company = snapshot.Company;
        _products = snapshot.Products.ToArray();
        // HasTermsDocument and TermsDocumentFileName read _company, so they must be re-notified
        // after it is replaced.
        RaisePropertyChanged(nameof(HasTermsDocument));
        RaisePropertyChanged(nameof(TermsDocumentFileName));

        Products.Clear();
        foreach (var product in _products.OrderBy(product => product.Name))
        {
            Products.Add(product);
        }

        // The document customer's id takes priority over the list selection, and both it and the
        // invoice number are read before anything is rebuilt.
        var selectedCustomerId = _documentCustomer?.Id ?? _selectedCustomer?.Id;
        var currentInvoiceNumber = InvoiceNumber;

        Customers.Clear();
        foreach (var customer in snapshot.Customers.OrderBy(customer => customer.Name))
        {
            Customers.Add(customer);
        }

        _syncingCustomerSelection = true;
        try
        {
            // The backing field is set directly with the sync flag on, so restoring the selection
            // neither touches _documentCustomer nor fires the setter's command refreshes; the
            // single notification updates the picker.
            _selectedCustomer = selectedCustomerId is null
                ? null
                : Customers.FirstOrDefault(customer => customer.Id == selectedCustomerId.Value);
            RaisePropertyChanged(nameof(SelectedCustomer));
        }
        finally
        {
            _syncingCustomerSelection = false;
        }

        // A saved invoice keeps the company it was stored with; only a draft adopts the new
        // settings company.
        if (!_isSavedInvoice)
        {
            _documentCompany = snapshot.Company;
        }

        RaisePropertyChanged(nameof(CompanyName));
        RaisePropertyChanged(nameof(HeaderSubtitle));
        RaisePropertyChanged(nameof(CustomerAddressText));

        // If the snapshot still holds the current number it is reloaded. If a saved invoice
        // vanished, for example after a delete, the latest remaining invoice is opened, or the
        // editor is emptied when none remain.
        var selectedInvoice = snapshot.Invoices.FirstOrDefault(invoice => invoice.InvoiceNumber == currentInvoiceNumber);
        if (selectedInvoice is not null)
        {
            LoadInvoice(selectedInvoice);
        }
        else if (_isSavedInvoice)
        {
            if (snapshot.Invoices.Count > 0)
            {
                LoadInvoice(snapshot.Invoices.OrderByDescending(invoice => invoice.InvoiceDate).First());
            }
            else
            {
                ResetEditorForEmptyWorkspace();
            }
        }
        else
        {
            // The draft's lines are rebuilt so each refers to the new catalog. Handlers are
            // detached by hand because Clear raises a Reset event with no OldItems, so
            // LineItemsCollectionChanged cannot unhook them itself.
            foreach (var lineItem in LineItems)
            {
                lineItem.PropertyChanged -= LineItemPropertyChanged;
            }

            var rebuilt = LineItems
                .Select(lineItem => InvoiceLineItemEditorViewModel.FromDomain(lineItem.ToDomain(), _products))
                .ToArray();

            LineItems.Clear();
            foreach (var lineItem in rebuilt)
            {
                lineItem.PropertyChanged += LineItemPropertyChanged;
                LineItems.Add(lineItem);
            }
        }

        SaveCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Puts the editor into the no-invoice state: blank number, today's date, defaults and no
    /// lines. CanSave, CanDuplicate and CanDelete then report false because the number is blank.
    /// </summary>
    private void ResetEditorForEmptyWorkspace()
    {
        InvoiceNumber = string.Empty;
        InvoiceDate = DateTime.Today;
        SelectedCurrencyCode = "INR";
        SelectedStatus = DocumentStatus.Draft;
        Freight = 0m;
        Insurance = 0m;
        OtherCharges = 0m;
        Notes = string.Empty;
        TermsAndConditions = _company.TermsAndConditions ?? string.Empty;
        AttachTermsDocument = false;
        ValidUntil = null;
        PoReference = string.Empty;
        Salesperson = string.Empty;
        _documentCompany = _company;
        SelectedCustomer = Customers.FirstOrDefault();
        RaisePropertyChanged(nameof(CompanyName));
        SetLineItems(Array.Empty<InvoiceLineItem>());
        SelectedLineItem = null;
        _isSavedInvoice = false;
        StatusMessage = "No invoices yet. Click New invoice to begin.";
        RecalculateTotals();
    }

    /// <summary>
    /// Validates, persists the built invoice, marks it saved and then awaits the dashboard refresh;
    /// any exception from save or refresh becomes the status message.
    /// </summary>
    private async Task SaveInvoiceAsync()
    {
        if (!CanSaveInvoice())
        {
            StatusMessage = "Select a customer and keep at least one line item before saving.";
            return;
        }

        // Item codes are checked against the catalog on top of CanSaveInvoice because lines can
        // hold codes that are not products, such as the placeholder seed line.
        if (!ValidateLineItemProducts(out var productMessage))
        {
            StatusMessage = productMessage;
            return;
        }

        IsBusy = true;
        try
        {
            var invoice = BuildInvoice();
            await _invoiceService.SaveAsync(invoice).ConfigureAwait(true);
            // Set right after the save succeeds, before the refresh, so a refresh that calls
            // UpdateSnapshot sees the invoice as persisted.
            _isSavedInvoice = true;
            StatusMessage = $"Saved {invoice.InvoiceNumber} at {DateTime.Now:HH:mm}.";
            await _refreshDashboard().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task DeleteInvoiceAsync()
    {
        if (!CanDeleteInvoice())
        {
            return;
        }

        // The number is captured before awaiting, since a refresh triggered by the delete can load
        // another invoice into the editor.
        var invoiceNumber = InvoiceNumber;
        IsBusy = true;
        try
        {
            await _invoiceService.DeleteAsync(invoiceNumber).ConfigureAwait(true);
            await _refreshDashboard().ConfigureAwait(true);
            StatusMessage = $"Deleted {invoiceNumber}.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Delete failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Save needs a number, a document customer and at least one line; Export and Preview share
    /// this rule.
    /// </summary>
    private bool CanSaveInvoice() =>
        !IsBusy && !string.IsNullOrWhiteSpace(InvoiceNumber) && _documentCustomer is not null && LineItems.Count > 0;

    private bool CanExportPdf() => CanSaveInvoice();

    /// <summary>
    /// Only a persisted invoice can be deleted; a new draft or duplicate has nothing stored under
    /// its number.
    /// </summary>
    private bool CanDeleteInvoice() => !IsBusy && _isSavedInvoice && !string.IsNullOrWhiteSpace(InvoiceNumber);

    private bool CanDuplicateInvoice() =>
        !IsBusy
        && !string.IsNullOrWhiteSpace(InvoiceNumber)
        && _documentCustomer is not null
        && LineItems.Count > 0;

    /// <summary>
    /// Asks for a target file, starting in the generated-documents folder with the default file
    /// name for this number, then writes the PDF there. Cancelling the dialog returns without a
    /// status change.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        if (!CanExportPdf())
        {
            StatusMessage = "Complete the invoice before generating PDF.";
            return;
        }

        if (!ValidateLineItemProducts(out var productMessage))
        {
            StatusMessage = productMessage;
            return;
        }

        _appData.EnsureCreated();
        var defaultPath = _appData.GetGeneratedPdfPath(InvoiceNumber);
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Path.GetFileName(defaultPath),
            InitialDirectory = _appData.GeneratedDocumentsDirectory,
            Title = "Save Proforma Invoice PDF"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await WritePdfAsync(dialog.FileName, openAfterWrite: false).ConfigureAwait(true);
    }

    private async Task PreviewPdfAsync()
    {
        await OpenInAppPdfPreviewAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Generates the PDF to path off the UI thread, then opens it with the shell or reports the
    /// save path, and records the export in the document lifecycle.
    /// </summary>
    private async Task WritePdfAsync(string path, bool openAfterWrite)
    {
        IsBusy = true;
        try
        {
            // The request is built on the calling thread because it reads bound properties; only
            // file creation and rendering move to the thread pool.
            var request = BuildPrintRequest();
            await Task.Run(() =>
            {
                using var stream = File.Create(path);
                _documentService.GeneratePdf(request, stream);
            }).ConfigureAwait(true);

            if (openAfterWrite)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });

                StatusMessage = $"PDF opened externally ({SelectedTemplate.DisplayName}).";
            }
            else
            {
                StatusMessage = $"PDF saved ({SelectedTemplate.DisplayName}): {path}";
            }

            await _documentLifecycle.RecordExportedAsync(
                    InvoiceNumber,
                    openAfterWrite ? $"Opened PDF externally ({SelectedTemplate.DisplayName})" : $"Exported PDF ({SelectedTemplate.DisplayName})")
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = openAfterWrite
                ? $"PDF open failed: {exception.Message}"
                : $"PDF export failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            PreviewPdfCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Builds the invoice and wraps it with the chosen template, optional validity date, PO
    /// reference, salesperson, photo flag and terms attachment for the document service.
    /// </summary>
    private ProformaPrintRequest BuildPrintRequest()
    {
        var invoice = BuildInvoice();
        // The document company may be a stored snapshot, so the current settings terms-document
        // path is substituted into it with a record 'with' copy.
        invoice = invoice with { Company = invoice.Company with { TermsDocumentPath = _company.TermsDocumentPath } };
        // Blank text fields become null after trimming, and the terms attachment is requested only
        // when the option is ticked and the file exists right now.
        var printOptions = new ProformaPrintOptions(
            SelectedTemplate.Kind,
            ValidUntil.HasValue ? DateOnly.FromDateTime(ValidUntil.Value) : null,
            string.IsNullOrWhiteSpace(PoReference) ? null : PoReference.Trim(),
            string.IsNullOrWhiteSpace(Salesperson) ? null : Salesperson.Trim(),
            IncludeProductPhotos,
            AttachTermsDocument && HasTermsDocument);

        return ProformaPrintRequestFactory.Create(invoice, _products, printOptions);
    }

    /// <summary>
    /// Replaces each character invalid in a file name with '_', so "PI/0042" becomes "PI_0042"; an
    /// empty or all-whitespace result becomes "proforma". Replacement happens before trimming.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "proforma" : value.Trim();
    }

    /// <summary>
    /// Compares each line's item code with the catalog case-insensitively; the first unknown code
    /// stops the check and its message is returned.
    /// </summary>
    private bool ValidateLineItemProducts(out string message)
    {
        var catalog = _products.Select(product => product.ItemCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var lineItem in LineItems)
        {
            if (!catalog.Contains(lineItem.ItemCode))
            {
                message = $"Item code '{lineItem.ItemCode}' is not in the product catalog. Pick a product from the list.";
                return false;
            }
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Removes the selected line and keeps a selection at the same position or on the new last
    /// line.
    /// </summary>
    private void RemoveSelectedLine()
    {
        if (SelectedLineItem is null)
        {
            return;
        }

        var index = LineItems.IndexOf(SelectedLineItem);
        // Detached before removal; LineItemsCollectionChanged also detaches removed items, so this
        // only makes the unhook independent of that handler.
        SelectedLineItem.PropertyChanged -= LineItemPropertyChanged;
        LineItems.RemoveAt(index);

        if (LineItems.Count == 0)
        {
            SelectedLineItem = null;
        }
        else
        {
            // Example: removing index 2 of three lines leaves two, so Math.Min(2, 1) selects index
            // 1; removing index 0 selects the new first line.
            var nextIndex = Math.Min(index, LineItems.Count - 1);
            SelectedLineItem = LineItems[nextIndex];
        }

        RecalculateTotals();
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Snapshots the editor into a ProformaInvoice using the document company and customer, not the
    /// list selection; blank notes and terms are stored as null. Throws when no document customer
    /// is set.
    /// </summary>
    private ProformaInvoice BuildInvoice()
    {
        if (_documentCustomer is null)
        {
            throw new InvalidOperationException("A customer snapshot is required before building the invoice.");
        }

        return new ProformaInvoice(
            InvoiceNumber,
            DateOnly.FromDateTime(InvoiceDate),
            _documentCompany,
            _documentCustomer,
            LineItems.Select(lineItem => lineItem.ToDomain()).ToArray(),
            Freight,
            Insurance,
            OtherCharges,
            SelectedCurrencyCode,
            SelectedStatus,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes,
            string.IsNullOrWhiteSpace(TermsAndConditions) ? null : TermsAndConditions);
    }

    /// <summary>
    /// Replaces all lines with view models built from domain items against the current catalog,
    /// selects the first line and refreshes totals and the commands that depend on the line count.
    /// </summary>
    private void SetLineItems(IReadOnlyList<InvoiceLineItem> items)
    {
        // Clear raises Reset without OldItems, so existing handlers are detached here rather than
        // in LineItemsCollectionChanged.
        foreach (var existing in LineItems)
        {
            existing.PropertyChanged -= LineItemPropertyChanged;
        }

        LineItems.Clear();
        foreach (var item in items)
        {
            var lineItem = InvoiceLineItemEditorViewModel.FromDomain(item, _products);
            lineItem.PropertyChanged += LineItemPropertyChanged;
            LineItems.Add(lineItem);
        }

        SelectedLineItem = LineItems.FirstOrDefault();
        RecalculateTotals();
        SaveCommand.RaiseCanExecuteChanged();
        OpenSaveAsTemplateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The totals and counts are computed properties with no stored value, so each must be
    /// announced after any change to lines, charges or currency.
    /// </summary>
    private void RecalculateTotals()
    {
        RaisePropertyChanged(nameof(Subtotal));
        RaisePropertyChanged(nameof(TaxTotal));
        RaisePropertyChanged(nameof(ChargeTotal));
        RaisePropertyChanged(nameof(GrandTotal));
        RaisePropertyChanged(nameof(FormattedSubtotal));
        RaisePropertyChanged(nameof(FormattedTaxTotal));
        RaisePropertyChanged(nameof(FormattedChargeTotal));
        RaisePropertyChanged(nameof(FormattedGrandTotal));
        RaisePropertyChanged(nameof(LineCountText));
        RaisePropertyChanged(nameof(CustomerAddressText));
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Handles incremental adds and removals; Reset events carry no item lists, which is why
    /// SetLineItems and UpdateSnapshot manage handlers around Clear themselves.
    /// </summary>
    private void LineItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (InvoiceLineItemEditorViewModel lineItem in e.OldItems)
            {
                lineItem.PropertyChanged -= LineItemPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (InvoiceLineItemEditorViewModel lineItem in e.NewItems)
            {
                lineItem.PropertyChanged += LineItemPropertyChanged;
            }
        }

        RecalculateTotals();
    }

    /// <summary>
    /// Any property change on a line, such as quantity, rate or GST, can alter the sums, so totals
    /// are renotified without checking which property changed.
    /// </summary>
    private void LineItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is InvoiceLineItemEditorViewModel)
        {
            RecalculateTotals();
        }
    }

    /// <summary>
    /// With a non-empty catalog the seed copies its first product. Otherwise a zero-rate
    /// placeholder coded ITEM-001 is used, which ValidateLineItemProducts rejects unless a product
    /// with that code exists.
    /// </summary>
    private InvoiceLineItemEditorViewModel CreateSeedLineItem()
    {
        var product = _products.FirstOrDefault();
        if (product is null)
        {
            return new InvoiceLineItemEditorViewModel(
                itemCode: "ITEM-001",
                description: "New line item",
                quantity: 1m,
                unit: "Nos",
                rate: 0m,
                discountAmount: 0m,
                gstPercent: 0m,
                catalog: _products);
        }

        return InvoiceLineItemEditorViewModel.FromProduct(product, _products);
    }

    /// <summary>
    /// Joins the non-blank parts with " | ", e.g. "12 Main Rd | Pune, MH 411001 | India". The
    /// city/state/postal part always contains ", ", so it appears even when all three are empty.
    /// </summary>
    private static string FormatAddress(Address address) =>
        string.Join(" | ", new[]
        {
            address.Line1,
            address.Line2,
            $"{address.City}, {address.State} {address.PostalCode}",
            address.Country
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Prefixes the currency code and formats with two decimals and group separators of the current
    /// culture, e.g. "INR 1,234.50" under an English culture.
    /// </summary>
    private string FormatAmount(decimal amount) => $"{SelectedCurrencyCode} {amount:N2}";

    public bool IsPdfPreviewOpen
    {
        get => _isPdfPreviewOpen;
        // Opening or closing the preview changes the combined overlay flag and the preview
        // commands' availability, so both are renotified here.
        private set
        {
            if (!SetProperty(ref _isPdfPreviewOpen, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
            PrintPdfPreviewCommand.RaiseCanExecuteChanged();
            SavePdfFromPreviewCommand.RaiseCanExecuteChanged();
            SharePdfPreviewCommand.RaiseCanExecuteChanged();
        }
    }

    public string? PdfPreviewPath
    {
        get => _pdfPreviewPath;
        // The preview commands depend on the path, and the view binds to PdfPreviewUri, which is
        // derived from it.
        private set
        {
            if (!SetProperty(ref _pdfPreviewPath, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(PdfPreviewUri));
            PrintPdfPreviewCommand.RaiseCanExecuteChanged();
            SavePdfFromPreviewCommand.RaiseCanExecuteChanged();
            SharePdfPreviewCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Path.Combine with the generated-documents directory yields the full path that new
    /// Uri(string) needs to make a file URI.
    /// </summary>
    public Uri? PdfPreviewUri => string.IsNullOrWhiteSpace(PdfPreviewPath)
        ? null
        : new Uri(PdfPreviewPath);

    public string PdfPreviewTitle
    {
        get => _pdfPreviewTitle;
        private set => SetProperty(ref _pdfPreviewTitle, value);
    }

    public RelayCommand ClosePdfPreviewCommand { get; private set; } = null!;

    public AsyncRelayCommand PrintPdfPreviewCommand { get; private set; } = null!;

    public AsyncRelayCommand SavePdfFromPreviewCommand { get; private set; } = null!;

    public RelayCommand SharePdfPreviewCommand { get; private set; } = null!;

    /// <summary>
    /// When set, printing goes through the view's handler instead of the shell; if several handlers
    /// subscribe, only the task returned by the last one is awaited.
    /// </summary>
    public event Func<Task>? PrintPdfPreviewRequested;

    /// <summary>
    /// Raised after every successful preview, because the preview file path repeats per invoice
    /// number and PdfPreviewPath raises no change when the same path is set again.
    /// </summary>
    public event Action? PdfPreviewSourceChanged;

    /// <summary>
    /// Must run before anything sets IsPdfPreviewOpen or PdfPreviewPath, since both setters call
    /// these commands.
    /// </summary>
    private void InitializePdfPreviewCommands()
    {
        ClosePdfPreviewCommand = new RelayCommand(ClosePdfPreview);
        PrintPdfPreviewCommand = new AsyncRelayCommand(PrintPdfPreviewAsync, CanUsePdfPreviewFile);
        SavePdfFromPreviewCommand = new AsyncRelayCommand(SavePdfFromPreviewAsync, CanUsePdfPreviewFile);
        SharePdfPreviewCommand = new RelayCommand(SharePdfPreview, CanUsePdfPreviewFile);
    }

    /// <summary>
    /// The preview file must exist on disk at the moment of the check, so deleting it outside the
    /// app disables Print, Save and Share.
    /// </summary>
    private bool CanUsePdfPreviewFile() =>
        IsPdfPreviewOpen && !IsBusy && !string.IsNullOrWhiteSpace(PdfPreviewPath) && File.Exists(PdfPreviewPath);

    private void ClosePdfPreview()
    {
        IsPdfPreviewOpen = false;
        StatusMessage = "Back to editor — adjust the document, then preview again.";
    }

    /// <summary>
    /// Prints the previewed file through the view handler or the shell "print" verb, then records
    /// the print; failures only change the status message.
    /// </summary>
    private async Task PrintPdfPreviewAsync()
    {
        if (!CanUsePdfPreviewFile())
        {
            return;
        }

        try
        {
            if (PrintPdfPreviewRequested is not null)
            {
                await PrintPdfPreviewRequested().ConfigureAwait(true);
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = PdfPreviewPath!,
                    UseShellExecute = true,
                    Verb = "print"
                });
            }

            await _documentLifecycle.RecordExportedAsync(
                    InvoiceNumber,
                    $"Printed PDF ({SelectedTemplate.DisplayName})")
                .ConfigureAwait(true);

            StatusMessage = "Print dialog opened.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Print failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Copies the already rendered preview instead of rendering again, so the saved file matches
    /// what was shown even if the editor changed afterwards. An existing target file is
    /// overwritten.
    /// </summary>
    private async Task SavePdfFromPreviewAsync()
    {
        if (!CanUsePdfPreviewFile())
        {
            return;
        }

        _appData.EnsureCreated();
        var defaultPath = _appData.GetGeneratedPdfPath(InvoiceNumber);
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Path.GetFileName(defaultPath),
            InitialDirectory = _appData.GeneratedDocumentsDirectory,
            Title = "Save Proforma Invoice PDF"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            File.Copy(PdfPreviewPath!, dialog.FileName, overwrite: true);
            await _documentLifecycle.RecordExportedAsync(
                    InvoiceNumber,
                    $"Saved PDF ({SelectedTemplate.DisplayName})")
                .ConfigureAwait(true);
            StatusMessage = $"PDF saved: {dialog.FileName}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Save failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Copies the preview path to the clipboard and opens Explorer with the file selected; the
    /// lifecycle record is started without being awaited, so the method itself stays synchronous.
    /// </summary>
    private void SharePdfPreview()
    {
        if (!CanUsePdfPreviewFile())
        {
            return;
        }

        try
        {
            var path = PdfPreviewPath!;
            System.Windows.Clipboard.SetText(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true
            });

            StatusMessage = "PDF selected in Explorer — path copied. Share from there (email, Drive, WhatsApp, etc.).";
            _ = _documentLifecycle.RecordExportedAsync(
                InvoiceNumber,
                $"Shared PDF path ({SelectedTemplate.DisplayName})");
        }
        catch (Exception exception)
        {
            StatusMessage = $"Share failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Renders the invoice to a per-number preview file and opens the in-app viewer, with the same
    /// completeness and catalog checks as export.
    /// </summary>
    private async Task OpenInAppPdfPreviewAsync()
    {
        if (!CanExportPdf())
        {
            StatusMessage = "Complete the invoice before previewing PDF.";
            return;
        }

        if (!ValidateLineItemProducts(out var productMessage))
        {
            StatusMessage = productMessage;
            return;
        }

        _appData.EnsureCreated();
        // The preview name is the sanitized number plus "_preview.pdf", so each new preview of the
        // same invoice overwrites the previous file.
        var previewPath = Path.Combine(
            _appData.GeneratedDocumentsDirectory,
            $"{SanitizeFileName(InvoiceNumber)}_preview.pdf");

        IsBusy = true;
        try
        {
            var request = BuildPrintRequest();
            await Task.Run(() =>
            {
                using var stream = File.Create(previewPath);
                _documentService.GeneratePdf(request, stream);
            }).ConfigureAwait(true);

            // Path, title and open flag are set only after the file is written, so the viewer
            // never points at a half-written file.
            PdfPreviewPath = previewPath;
            PdfPreviewTitle = $"{InvoiceNumber} · {SelectedTemplate.DisplayName}";
            IsPdfPreviewOpen = true;
            PdfPreviewSourceChanged?.Invoke();
            StatusMessage = "Preview ready — Print, Save PDF, Share, or Edit to go back.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"PDF preview failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            PreviewPdfCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
            PrintPdfPreviewCommand.RaiseCanExecuteChanged();
            SavePdfFromPreviewCommand.RaiseCanExecuteChanged();
            SharePdfPreviewCommand.RaiseCanExecuteChanged();
        }
    }

public bool IsProductPickerOpen
{
    get => _isProductPickerOpen;
    // These three setters do not raise IsQuickAddOverlayOpen; the methods that change them raise
    // it explicitly after all flags are set.
    private set => SetProperty(ref _isProductPickerOpen, value);
}

public bool IsProductCreateOpen
{
    get => _isProductCreateOpen;
    private set => SetProperty(ref _isProductCreateOpen, value);
}

public bool IsCustomerCreateOpen
{
    get => _isCustomerCreateOpen;
    private set => SetProperty(ref _isCustomerCreateOpen, value);
}

/// <summary>
/// One flag for dimming or blocking the editor whenever any overlay, including save-as-template and
/// PDF preview, is showing.
/// </summary>
public bool IsQuickAddOverlayOpen =>
    IsProductPickerOpen || IsProductCreateOpen || IsCustomerCreateOpen || IsSaveAsTemplateOpen || IsPdfPreviewOpen;

public string ProductPickerSearch
{
    get => _productPickerSearch;
    // Each text change refilters the picker list and reselects its first result.
    set
    {
        if (!SetProperty(ref _productPickerSearch, value))
        {
            return;
        }

        RefreshFilteredPickerProducts();
    }
}

/// <summary>
/// Holds at most 40 matches, refilled on every search change.
/// </summary>
public ObservableCollection<Product> FilteredPickerProducts { get; } = new();

public Product? SelectedPickerProduct
{
    get => _selectedPickerProduct;
    set => SetProperty(ref _selectedPickerProduct, value);
}

public string QuickProductCode
{
    get => _quickProductCode;
    // Each required quick-product field re-queries the save command so its button enables as soon
    // as the form is valid.
    set
    {
        if (!SetProperty(ref _quickProductCode, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickProductName
{
    get => _quickProductName;
    set
    {
        if (!SetProperty(ref _quickProductName, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickProductHsn
{
    get => _quickProductHsn;
    set
    {
        if (!SetProperty(ref _quickProductHsn, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickProductUnit
{
    get => _quickProductUnit;
    set
    {
        if (!SetProperty(ref _quickProductUnit, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickProductRate
{
    get => _quickProductRate;
    set
    {
        if (!SetProperty(ref _quickProductRate, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickProductGst
{
    get => _quickProductGst;
    set
    {
        if (!SetProperty(ref _quickProductGst, value))
        {
            return;
        }

        SaveQuickProductCommand.RaiseCanExecuteChanged();
    }
}

public string QuickCustomerName
{
    get => _quickCustomerName;
    set
    {
        if (!SetProperty(ref _quickCustomerName, value))
        {
            return;
        }

        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>
/// Phone, email and GST are optional, so they do not refresh the save command.
/// </summary>
public string QuickCustomerPhone
{
    get => _quickCustomerPhone;
    set => SetProperty(ref _quickCustomerPhone, value);
}

public string QuickCustomerEmail
{
    get => _quickCustomerEmail;
    set => SetProperty(ref _quickCustomerEmail, value);
}

public string QuickCustomerGst
{
    get => _quickCustomerGst;
    set => SetProperty(ref _quickCustomerGst, value);
}

public string QuickCustomerLine1
{
    get => _quickCustomerLine1;
    set
    {
        if (!SetProperty(ref _quickCustomerLine1, value))
        {
            return;
        }

        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
    }
}

public string QuickCustomerCity
{
    get => _quickCustomerCity;
    set
    {
        if (!SetProperty(ref _quickCustomerCity, value))
        {
            return;
        }

        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
    }
}

public string QuickCustomerState
{
    get => _quickCustomerState;
    set
    {
        if (!SetProperty(ref _quickCustomerState, value))
        {
            return;
        }

        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
    }
}

public string QuickCustomerPostal
{
    get => _quickCustomerPostal;
    set
    {
        if (!SetProperty(ref _quickCustomerPostal, value))
        {
            return;
        }

        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
    }
}

public RelayCommand OpenProductPickerCommand { get; private set; } = null!;

public RelayCommand CloseQuickAddCommand { get; private set; } = null!;

public RelayCommand ConfirmPickerProductCommand { get; private set; } = null!;

public RelayCommand BeginCreateProductCommand { get; private set; } = null!;

public AsyncRelayCommand SaveQuickProductCommand { get; private set; } = null!;

public RelayCommand OpenCreateCustomerCommand { get; private set; } = null!;

public AsyncRelayCommand SaveQuickCustomerCommand { get; private set; } = null!;

/// <summary>
/// Closes the creation forms, shows the picker with an optional starting search and fills the
/// results.
/// </summary>
public void OpenProductPicker(string? seedSearch = null)
{
    if (IsBusy)
    {
        return;
    }

    IsCustomerCreateOpen = false;
    IsProductCreateOpen = false;
    IsProductPickerOpen = true;
    ProductPickerSearch = seedSearch ?? string.Empty;
    // Called even after setting the search, because setting the same text again raises no change
    // and would otherwise leave stale results.
    RefreshFilteredPickerProducts();
    RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
    StatusMessage = "Search products or create a new one — without leaving the invoice.";
}

/// <summary>
/// Opens the product form prefilled from seedName and a suggested code; returnToPicker decides
/// where Escape goes afterwards.
/// </summary>
public void OpenCreateProduct(string? seedName = null, bool returnToPicker = false)
{
    if (IsBusy)
    {
        return;
    }

    IsCustomerCreateOpen = false;
    IsProductPickerOpen = false;
    _returnToProductPickerAfterCreate = returnToPicker;
    ResetQuickProductForm(seedName);
    IsProductCreateOpen = true;
    RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
    StatusMessage = "Create product — it will be saved to the catalog and added to this invoice.";
}

/// <summary>
/// Opens the customer form with an optional starting name; the picker and product form are closed
/// first so only one overlay shows.
/// </summary>
public void OpenCreateCustomer(string? seedName = null)
{
    if (IsBusy)
    {
        return;
    }

    IsProductPickerOpen = false;
    IsProductCreateOpen = false;
    ResetQuickCustomerForm(seedName);
    IsCustomerCreateOpen = true;
    RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
    StatusMessage = "Create customer — it will be saved and selected on this invoice.";
}

/// <summary>
/// Closes the topmost overlay in a fixed priority: PDF preview, then save-as-template, then product
/// creation, then the customer form or picker. Returns false when nothing was open so the key can
/// be handled elsewhere.
/// </summary>
public bool TryHandleEscape()
{
    if (IsPdfPreviewOpen)
    {
        ClosePdfPreview();
        return true;
    }

    if (IsSaveAsTemplateOpen)
    {
        CloseSaveAsTemplate();
        return true;
    }

    // Leaving product creation started from the picker reopens the picker with its previous search
    // refreshed instead of closing everything.
    if (IsProductCreateOpen)
    {
        IsProductCreateOpen = false;
        if (_returnToProductPickerAfterCreate)
        {
            IsProductPickerOpen = true;
            RefreshFilteredPickerProducts();
            StatusMessage = "Back to product search.";
        }
        else
        {
            RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
        }

        RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
        return true;
    }

    if (IsCustomerCreateOpen || IsProductPickerOpen)
    {
        CloseQuickAdd();
        return true;
    }

    return false;
}

/// <summary>
/// Enter confirms the active overlay's main action only when that action is currently allowed; the
/// return value reports whether the key was consumed.
/// </summary>
public bool TryHandleEnter()
{
    if (IsSaveAsTemplateOpen)
    {
        if (ConfirmSaveAsTemplateCommand.CanExecute(null))
        {
            _ = ConfirmSaveAsTemplateCommand.ExecuteAsync();
            return true;
        }

        return false;
    }

    if (IsProductCreateOpen)
    {
        if (SaveQuickProductCommand.CanExecute(null))
        {
            SaveQuickProductCommand.Execute(null);
            return true;
        }

        return false;
    }

    if (IsCustomerCreateOpen)
    {
        if (SaveQuickCustomerCommand.CanExecute(null))
        {
            SaveQuickCustomerCommand.Execute(null);
            return true;
        }

        return false;
    }

    if (IsProductPickerOpen && SelectedPickerProduct is not null)
    {
        ConfirmPickerProduct();
        return true;
    }

    // Enter on a search with no matches starts creating a product named after the search text.
    if (IsProductPickerOpen
        && FilteredPickerProducts.Count == 0
        && !string.IsNullOrWhiteSpace(ProductPickerSearch))
    {
        BeginCreateProductFromPicker();
        return true;
    }

    return false;
}

private void InitializeQuickAddCommands()
{
    OpenProductPickerCommand = new RelayCommand(() => OpenProductPicker(), () => !IsBusy);
    // Closing during product creation goes through TryHandleEscape so the same return-to-picker
    // rule applies as for the Escape key.
    CloseQuickAddCommand = new RelayCommand(() =>
    {
        if (IsProductCreateOpen)
        {
            TryHandleEscape();
            return;
        }

        CloseQuickAdd();
    }, null);
    ConfirmPickerProductCommand = new RelayCommand(
        ConfirmPickerProduct,
        () => !IsBusy && SelectedPickerProduct is not null);
    BeginCreateProductCommand = new RelayCommand(BeginCreateProductFromPicker, () => !IsBusy);
    SaveQuickProductCommand = new AsyncRelayCommand(SaveQuickProductAsync, CanSaveQuickProduct);
    OpenCreateCustomerCommand = new RelayCommand(() => OpenCreateCustomer(), () => !IsBusy);
    SaveQuickCustomerCommand = new AsyncRelayCommand(SaveQuickCustomerAsync, CanSaveQuickCustomer);
}

/// <summary>
/// Closes every quick-add overlay and clears the picker selection, but leaves the PDF preview
/// alone.
/// </summary>
private void CloseQuickAdd()
{
    IsProductPickerOpen = false;
    IsProductCreateOpen = false;
    IsCustomerCreateOpen = false;
    IsSaveAsTemplateOpen = false;
    SelectedPickerProduct = null;
    RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
}

private void ConfirmPickerProduct()
{
    if (SelectedPickerProduct is null)
    {
        return;
    }

    // The product is kept in a local before CloseQuickAdd clears SelectedPickerProduct.
    var product = SelectedPickerProduct;
    CloseQuickAdd();
    AddProductLine(product);
}

/// <summary>
/// Passes the trimmed search as the new product's name, or no name for an empty search.
/// </summary>
private void BeginCreateProductFromPicker()
{
    var search = ProductPickerSearch.Trim();
    OpenCreateProduct(string.IsNullOrWhiteSpace(search) ? null : search, returnToPicker: true);
}

/// <summary>
/// Matches the query case-insensitively as a substring of item code, name, description, HSN code or
/// barcode; an empty query lists the whole catalog.
/// </summary>
private void RefreshFilteredPickerProducts()
{
    FilteredPickerProducts.Clear();
    var query = ProductPickerSearch.Trim();
    var source = string.IsNullOrWhiteSpace(query)
        ? Products
        : Products.Where(product =>
            product.ItemCode.Contains(query, StringComparison.OrdinalIgnoreCase)
            || product.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (product.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (product.HsnCode?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (product.Barcode?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));

    // Results are ordered by item code and capped at 40 entries.
    foreach (var product in source.OrderBy(product => product.ItemCode).Take(40))
    {
        FilteredPickerProducts.Add(product);
    }

    // Preselecting the first match lets Enter add it straight away.
    SelectedPickerProduct = FilteredPickerProducts.FirstOrDefault();
    ConfirmPickerProductCommand.RaiseCanExecuteChanged();
}

private void ResetQuickProductForm(string? seedName)
{
    var name = seedName?.Trim() ?? string.Empty;
    QuickProductName = name;
    // The code is suggested from the trimmed name each time the form opens; the user can still
    // edit it.
    QuickProductCode = SuggestProductCode(name);
    QuickProductHsn = string.Empty;
    QuickProductUnit = "Nos";
    QuickProductRate = "0";
    QuickProductGst = "18";
}

private void ResetQuickCustomerForm(string? seedName)
{
    QuickCustomerName = seedName?.Trim() ?? string.Empty;
    QuickCustomerPhone = string.Empty;
    QuickCustomerEmail = string.Empty;
    QuickCustomerGst = string.Empty;
    QuickCustomerLine1 = string.Empty;
    QuickCustomerCity = string.Empty;
    // New customers default to the settings company's state.
    QuickCustomerState = _company.Address.State;
    QuickCustomerPostal = string.Empty;
}

/// <summary>
/// Suggests the first eight letters and digits of the name in upper case when unused, e.g. "Steel
/// bolt 10mm" gives "STEELBOL". Otherwise it falls back to a numbered code.
/// </summary>
private string SuggestProductCode(string name)
{
    if (!string.IsNullOrWhiteSpace(name))
    {
        var slug = new string(name.Where(char.IsLetterOrDigit).Take(8).ToArray()).ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(slug) && !_products.Any(product =>
                product.ItemCode.Equals(slug, StringComparison.OrdinalIgnoreCase)))
        {
            return slug;
        }
    }

    // The numbered fallback starts after the catalog size and skips codes already taken: with 12
    // products it tries PROD-013, then PROD-014, and so on.
    var sequence = _products.Count + 1;
    string code;
    do
    {
        code = $"PROD-{sequence:000}";
        sequence++;
    } while (_products.Any(product => product.ItemCode.Equals(code, StringComparison.OrdinalIgnoreCase)));

    return code;
}

private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

/// <summary>
/// All text fields must be non-blank, and rate and GST must parse as non-negative numbers with the
/// invariant culture, so the decimal separator is a period whatever the user's locale.
/// </summary>
private bool CanSaveQuickProduct() =>
    !IsBusy
    && !string.IsNullOrWhiteSpace(QuickProductCode)
    && !string.IsNullOrWhiteSpace(QuickProductName)
    && !string.IsNullOrWhiteSpace(QuickProductHsn)
    && !string.IsNullOrWhiteSpace(QuickProductUnit)
    && decimal.TryParse(QuickProductRate, NumberStyles.Number, Invariant, out var rate)
    && rate >= 0
    && decimal.TryParse(QuickProductGst, NumberStyles.Number, Invariant, out var gstRate)
    && gstRate >= 0;

/// <summary>
/// Name and the billing line, city, state and postal code are required; the other customer fields
/// may stay blank.
/// </summary>
private bool CanSaveQuickCustomer() =>
    !IsBusy
    && !string.IsNullOrWhiteSpace(QuickCustomerName)
    && !string.IsNullOrWhiteSpace(QuickCustomerLine1)
    && !string.IsNullOrWhiteSpace(QuickCustomerCity)
    && !string.IsNullOrWhiteSpace(QuickCustomerState)
    && !string.IsNullOrWhiteSpace(QuickCustomerPostal);

/// <summary>
/// Creates a catalog product from the form, adds it to the local catalog if the refresh did not
/// bring it, closes the overlay and appends it as a line on this invoice.
/// </summary>
private async Task SaveQuickProductAsync()
{
    if (!CanSaveQuickProduct())
    {
        StatusMessage = "Code, name, HSN, unit, rate, and GST are required.";
        return;
    }

    // Duplicate codes are rejected here, case-insensitively, since CanSaveQuickProduct does not
    // look at the catalog.
    var code = QuickProductCode.Trim();
    if (_products.Any(product => product.ItemCode.Equals(code, StringComparison.OrdinalIgnoreCase)))
    {
        StatusMessage = $"Product code '{code}' already exists. Pick another code.";
        return;
    }

    var rate = decimal.Parse(QuickProductRate, NumberStyles.Number, Invariant);
    var gstRate = decimal.Parse(QuickProductGst, NumberStyles.Number, Invariant);
    // The GST rate is split evenly into CGST and SGST, with IGST at the full rate: 18 gives 9.00
    // and 9.00, and 5 gives 2.50 and 2.50. Rounding uses decimal.Round's default to-even rule, so
    // 0.25 splits into 0.12.
    var halfRate = decimal.Round(gstRate / 2m, 2);

    var product = new Product(
        ItemCode: code,
        Name: QuickProductName.Trim(),
        Description: QuickProductName.Trim(),
        HsnCode: QuickProductHsn.Trim(),
        Unit: QuickProductUnit.Trim(),
        Rate: rate,
        CgstPercent: halfRate,
        SgstPercent: halfRate,
        IgstPercent: gstRate);

    IsBusy = true;
    try
    {
        await _productService.SaveAsync(product).ConfigureAwait(true);
        await IncorporateNewProductAsync(product).ConfigureAwait(true);
        CloseQuickAdd();
        // Busy must be cleared before AddProductLine, which returns immediately while IsBusy is
        // true; the finally block clears it again for the failure path.
        IsBusy = false;
        AddProductLine(product);
        StatusMessage = $"Created {product.ItemCode} and added it to this invoice.";
    }
    catch (Exception exception)
    {
        StatusMessage = $"Could not create product: {exception.Message}";
    }
    finally
    {
        IsBusy = false;
        SaveQuickProductCommand.RaiseCanExecuteChanged();
        OpenProductPickerCommand.RaiseCanExecuteChanged();
    }
}

private async Task SaveQuickCustomerAsync()
{
    if (!CanSaveQuickCustomer())
    {
        StatusMessage = "Name and billing address (line, city, state, PIN) are required.";
        return;
    }

    // Only one billing address line is taken, and the country is fixed to "India"; the shipping
    // address and PAN stay empty.
    var billingAddress = new Address(
        Line1: QuickCustomerLine1.Trim(),
        Line2: null,
        City: QuickCustomerCity.Trim(),
        State: QuickCustomerState.Trim(),
        PostalCode: QuickCustomerPostal.Trim(),
        Country: "India");

    var customer = new Customer(
        Id: Guid.NewGuid(),
        Name: QuickCustomerName.Trim(),
        BillingAddress: billingAddress,
        ShippingAddress: null,
        GstNumber: string.IsNullOrWhiteSpace(QuickCustomerGst) ? null : QuickCustomerGst.Trim(),
        PanNumber: null,
        PhoneNumber: string.IsNullOrWhiteSpace(QuickCustomerPhone) ? null : QuickCustomerPhone.Trim(),
        Email: string.IsNullOrWhiteSpace(QuickCustomerEmail) ? null : QuickCustomerEmail.Trim());

    IsBusy = true;
    try
    {
        await _customerService.SaveAsync(customer).ConfigureAwait(true);
        // Ensures the customer is in Customers before SelectCustomer, which only accepts list
        // members.
        await IncorporateNewCustomerAsync(customer).ConfigureAwait(true);
        CloseQuickAdd();
        SelectCustomer(customer);
        StatusMessage = $"Created {customer.Name} and selected on this invoice.";
    }
    catch (Exception exception)
    {
        StatusMessage = $"Could not create customer: {exception.Message}";
    }
    finally
    {
        IsBusy = false;
        SaveQuickCustomerCommand.RaiseCanExecuteChanged();
        OpenCreateCustomerCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>
/// Refreshes first, then appends the product locally only if the refreshed catalog still lacks its
/// code, re-sorting by name and rebuilding lines so they see the new catalog.
/// </summary>
private async Task IncorporateNewProductAsync(Product product)
{
    await _refreshDashboard().ConfigureAwait(true);
    if (!_products.Any(item => item.ItemCode.Equals(product.ItemCode, StringComparison.OrdinalIgnoreCase)))
    {
        var updated = _products.ToList();
        updated.Add(product);
        _products = updated.OrderBy(item => item.Name).ToArray();
        Products.Clear();
        foreach (var item in _products)
        {
            Products.Add(item);
        }

        RebuildLineItemCatalogs();
    }
}

/// <summary>
/// Adds the new customer to the list only when the refresh has not already put one with the same Id
/// there.
/// </summary>
private async Task IncorporateNewCustomerAsync(Customer customer)
{
    await _refreshDashboard().ConfigureAwait(true);
    if (!Customers.Any(item => item.Id == customer.Id))
    {
        Customers.Add(customer);
    }
}

/// <summary>
/// Rebuilds the lines against the current catalog and restores the selection by position, since
/// SetLineItems selects the first line.
/// </summary>
private void RebuildLineItemCatalogs()
{
    var snapshot = LineItems.Select(line => line.ToDomain()).ToArray();
    var selectedIndex = SelectedLineItem is null ? -1 : LineItems.IndexOf(SelectedLineItem);
    SetLineItems(snapshot);
    if (selectedIndex >= 0 && selectedIndex < LineItems.Count)
    {
        SelectedLineItem = LineItems[selectedIndex];
    }
}

    /// <summary>
    /// Must run before IsBusy or IsSaveAsTemplateOpen is set, because both setters refresh these
    /// commands.
    /// </summary>
    private void InitializeTemplateCommands()
    {
        OpenSaveAsTemplateCommand = new RelayCommand(OpenSaveAsTemplate, CanOpenSaveAsTemplate);
        CloseSaveAsTemplateCommand = new RelayCommand(CloseSaveAsTemplate);
        ConfirmSaveAsTemplateCommand = new AsyncRelayCommand(ConfirmSaveAsTemplateAsync, CanConfirmSaveAsTemplate);
    }

    public bool IsSaveAsTemplateOpen
    {
        get => _isSaveAsTemplateOpen;
        // Opening or closing the dialog changes the combined overlay flag and whether Confirm is
        // allowed.
        private set
        {
            if (!SetProperty(ref _isSaveAsTemplateOpen, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsQuickAddOverlayOpen));
            ConfirmSaveAsTemplateCommand.RaiseCanExecuteChanged();
        }
    }

    public string TemplateName
    {
        get => _templateName;
        set
        {
            if (!SetProperty(ref _templateName, value))
            {
                return;
            }

            ConfirmSaveAsTemplateCommand.RaiseCanExecuteChanged();
        }
    }

    public string TemplateDescription
    {
        get => _templateDescription;
        set => SetProperty(ref _templateDescription, value);
    }

    public RelayCommand OpenSaveAsTemplateCommand { get; private set; } = null!;

    public RelayCommand CloseSaveAsTemplateCommand { get; private set; } = null!;

    public AsyncRelayCommand ConfirmSaveAsTemplateCommand { get; private set; } = null!;

    /// <summary>
    /// Starts an unsaved draft from a saved template: a fresh number, today's date, Draft status,
    /// the template's charges, currency, notes and lines, the settings company and the first listed
    /// customer.
    /// </summary>
    public async Task ApplyDocumentTemplateAsync(DocumentTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // An empty template is refused before the editor is touched or the numbering service is
        // called.
        if (template.Items.Count == 0)
        {
            StatusMessage = "That template has no line items.";
            return;
        }

        IsBusy = true;
        try
        {
            var invoiceDate = DateOnly.FromDateTime(DateTime.Today);
            InvoiceNumber = await _numberingService.GetNextInvoiceNumberAsync(invoiceDate).ConfigureAwait(true);
            InvoiceDate = DateTime.Today;
            SelectedStatus = DocumentStatus.Draft;
            SelectedCurrencyCode = template.CurrencyCode;
            Freight = template.Freight;
            Insurance = template.Insurance;
            OtherCharges = template.OtherCharges;
            Notes = template.Notes ?? string.Empty;
            TermsAndConditions = string.IsNullOrWhiteSpace(template.TermsAndConditions)
                ? _company.TermsAndConditions ?? string.Empty
                : template.TermsAndConditions;
            _documentCompany = _company;
            // Outside a sync, this makes the first listed customer the document customer too; with
            // an empty list the previous document customer stays.
            SelectedCustomer = Customers.FirstOrDefault();
            RaisePropertyChanged(nameof(CompanyName));
            SetLineItems(template.Items);
            SelectedLineItem = LineItems.FirstOrDefault();
            _isSavedInvoice = false;
            StatusMessage =
                $"Created from template “{template.Name}”. Confirm customer, then save (Ctrl+S).";
            RecalculateTotals();
            FocusCustomerRequested?.Invoke();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not use template: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            DeleteCommand.RaiseCanExecuteChanged();
            DuplicateCommand.RaiseCanExecuteChanged();
            PreviewPdfCommand.RaiseCanExecuteChanged();
            ExportPdfCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            OpenSaveAsTemplateCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Opens the naming dialog with cleared fields; without lines it only reports why.
    /// </summary>
    private void OpenSaveAsTemplate()
    {
        if (!CanOpenSaveAsTemplate())
        {
            StatusMessage = "Add at least one line item before saving a template.";
            return;
        }

        TemplateName = string.Empty;
        TemplateDescription = string.Empty;
        IsSaveAsTemplateOpen = true;
    }

    private void CloseSaveAsTemplate()
    {
        IsSaveAsTemplateOpen = false;
        TemplateName = string.Empty;
        TemplateDescription = string.Empty;
    }

    private bool CanOpenSaveAsTemplate() => !IsBusy && LineItems.Count > 0;

    /// <summary>
    /// Confirm needs the dialog open, at least one line and a non-blank template name.
    /// </summary>
    private bool CanConfirmSaveAsTemplate() =>
        IsSaveAsTemplateOpen
        && !IsBusy
        && LineItems.Count > 0
        && !string.IsNullOrWhiteSpace(TemplateName);

    /// <summary>
    /// Saves the current lines, charges, currency, notes and terms as a reusable template, closes
    /// the dialog, then refreshes the dashboard; customer, company and invoice number are not
    /// stored.
    /// </summary>
    private async Task ConfirmSaveAsTemplateAsync()
    {
        if (!CanConfirmSaveAsTemplate())
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Blank notes and terms are stored as null, matching how BuildInvoice stores them on
            // invoices.
            var template = DocumentTemplate.Create(
                TemplateName,
                LineItems.Select(line => line.ToDomain()).ToArray(),
                TemplateDescription,
                Freight,
                Insurance,
                OtherCharges,
                SelectedCurrencyCode,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes,
                string.IsNullOrWhiteSpace(TermsAndConditions) ? null : TermsAndConditions);

            await _documentTemplateService.SaveAsync(template).ConfigureAwait(true);
            CloseSaveAsTemplate();
            StatusMessage = $"Saved template “{template.Name}”. Use it from the Dashboard.";
            await _refreshDashboard().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not save template: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
            OpenSaveAsTemplateCommand.RaiseCanExecuteChanged();
            ConfirmSaveAsTemplateCommand.RaiseCanExecuteChanged();
        }
    }
}
