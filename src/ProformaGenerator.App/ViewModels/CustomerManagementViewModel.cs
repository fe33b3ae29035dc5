/*
 * Backs a customer-editing screen. It keeps a name-sorted master list from a dashboard snapshot,
 * shows a searchable subset, and copies the selected customer into editable form fields. Selecting
 * a customer also starts a background check for linked invoices, which gates deletion. Clearing
 * the selection resets the form to blanks with a fresh id. Save and delete go through the customer
 * service, then reload a fresh snapshot from the workspace service, rebuild the list, and hand
 * that snapshot to the refresh callback. While a save or delete runs, IsBusy makes the can-execute
 * check of every command return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProformaGenerator.App.Views;
using ProformaGenerator.Core.Import;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.ViewModels;

public sealed class CustomerManagementViewModel : ViewModelBase
{
    private readonly ICustomerService _customerService;
    private readonly IWorkspaceService _workspaceService;
    /// <summary>
    /// Receives each freshly loaded snapshot after a save or delete so the rest of the workspace
    /// can update. It is also passed on to the Excel import wizard.
    /// </summary>
    private readonly Func<DashboardSnapshot, Task> _refreshWorkspace;
    /// <summary>
    /// Master list sorted by name. Customers holds only the entries matching the search, while
    /// export and the total count use this list.
    /// </summary>
    private readonly List<Customer> _allCustomers = [];
    /// <summary>
    /// Id the form will save under. A blank form gets a new Guid, so saving it creates a record
    /// rather than overwriting one. The invoice check compares against it to drop stale results.
    /// </summary>
    private Guid _customerId;
    private Customer? _selectedCustomer;
    private string _searchText = string.Empty;
    private string _customerName = string.Empty;
    private string _gstNumber = string.Empty;
    private string _panNumber = string.Empty;
    private string _phoneNumber = string.Empty;
    private string _email = string.Empty;
    private string _billingLine1 = string.Empty;
    private string _billingLine2 = string.Empty;
    private string _billingCity = string.Empty;
    private string _billingState = string.Empty;
    private string _billingPostalCode = string.Empty;
    /// <summary>
    /// Default country, restored by LoadBlankCustomer and substituted by BuildCustomer when the
    /// field is left blank.
    /// </summary>
    private string _billingCountry = "India";
    private string _shippingLine1 = string.Empty;
    private string _shippingLine2 = string.Empty;
    private string _shippingCity = string.Empty;
    private string _shippingState = string.Empty;
    private string _shippingPostalCode = string.Empty;
    private string _shippingCountry = "India";
    private string _statusMessage = "Ready.";
    /// <summary>
    /// True only while the form holds a customer loaded through LoadCustomerIntoForm; delete
    /// requires it.
    /// </summary>
    private bool _isExistingCustomer;
    /// <summary>
    /// Set from the asynchronous invoice check and by DeleteCustomerAsync; while true, deletion is
    /// blocked and DeleteBlockedReason is non-empty.
    /// </summary>
    private bool _selectedCustomerHasInvoices;
    private bool _isBusy;

    public CustomerManagementViewModel(
        ICustomerService customerService,
        IWorkspaceService workspaceService,
        DashboardSnapshot snapshot,
        Func<DashboardSnapshot, Task>? refreshWorkspace)
    {
        _customerService = customerService ?? throw new ArgumentNullException(nameof(customerService));
        _workspaceService = workspaceService ?? throw new ArgumentNullException(nameof(workspaceService));
        // A null callback becomes a no-op, so the callback can always be awaited without a null
        // check.
        _refreshWorkspace = refreshWorkspace ?? (_ => Task.CompletedTask);

        Customers = [];
        NewCommand = new RelayCommand(CreateNewCustomer, () => !IsBusy);
        SaveCommand = new AsyncRelayCommand(SaveCustomerAsync, CanSaveCustomer);
        DeleteCommand = new AsyncRelayCommand(DeleteCustomerAsync, CanDeleteCustomer);
        ImportFromExcelCommand = new RelayCommand(ImportFromExcel, () => !IsBusy);
        // Export depends on the total count, not the visible count, so it stays enabled when the
        // search hides every row.
        ExportToExcelCommand = new RelayCommand(ExportToExcel, () => !IsBusy && _allCustomers.Count > 0);

        // Prefers the first customer in the snapshot's own order, not the sorted order. With an
        // empty snapshot the id is null and the form ends up blank.
        LoadSnapshot(snapshot, snapshot.Customers.FirstOrDefault()?.Id);
    }

    public string SectionTitle => "Customer Management";
    public string HeaderSubtitle => _isExistingCustomer ? $"Editing {CustomerName}" : "Create and maintain customer records for invoices.";
    public string SaveButtonLabel => "Save customer";
    public ObservableCollection<Customer> Customers { get; }
    /// <summary>
    /// For example, 10 customers with 3 matching the search shows "3 visible / 10 total".
    /// </summary>
    public string CustomerCountText => $"{Customers.Count} visible / {_allCustomers.Count} total";

    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        set
        {
            // SetProperty returns false for an unchanged value, so reassigning the same selection
            // neither reloads the form nor raises the extra notifications below.
            if (!SetProperty(ref _selectedCustomer, value))
            {
                return;
            }

            if (value is null)
            {
                LoadBlankCustomer();
            }
            else
            {
                LoadCustomerIntoForm(value);
            }

            DeleteCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(HeaderSubtitle));
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            // Passes the current selection's id and disables auto-select. A selection that is
            // still visible is kept. One that the search hides becomes null, which blanks the
            // form.
            ApplyFilter(_selectedCustomer?.Id, false);
        }
    }

    public string CustomerName
    {
        get => _customerName;
        set
        {
            if (!SetProperty(ref _customerName, value))
            {
                return;
            }

            // HeaderSubtitle embeds the name while an existing customer is being edited.
            RaisePropertyChanged(nameof(HeaderSubtitle));
            SaveCommand.RaiseCanExecuteChanged();
        }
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

    public string BillingLine1
    {
        get => _billingLine1;
        set
        {
            if (!SetProperty(ref _billingLine1, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string BillingLine2
    {
        get => _billingLine2;
        set => SetProperty(ref _billingLine2, value);
    }

    public string BillingCity
    {
        get => _billingCity;
        set
        {
            if (!SetProperty(ref _billingCity, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string BillingState
    {
        get => _billingState;
        set
        {
            if (!SetProperty(ref _billingState, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string BillingPostalCode
    {
        get => _billingPostalCode;
        set
        {
            if (!SetProperty(ref _billingPostalCode, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string BillingCountry
    {
        get => _billingCountry;
        set => SetProperty(ref _billingCountry, value);
    }

    public string ShippingLine1
    {
        get => _shippingLine1;
        set => SetProperty(ref _shippingLine1, value);
    }

    public string ShippingLine2
    {
        get => _shippingLine2;
        set => SetProperty(ref _shippingLine2, value);
    }

    public string ShippingCity
    {
        get => _shippingCity;
        set => SetProperty(ref _shippingCity, value);
    }

    public string ShippingState
    {
        get => _shippingState;
        set => SetProperty(ref _shippingState, value);
    }

    public string ShippingPostalCode
    {
        get => _shippingPostalCode;
        set => SetProperty(ref _shippingPostalCode, value);
    }

    public string ShippingCountry
    {
        get => _shippingCountry;
        set => SetProperty(ref _shippingCountry, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public RelayCommand NewCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand ImportFromExcelCommand { get; }
    public RelayCommand ExportToExcelCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        // Each of the five commands checks IsBusy in its can-execute predicate, so all of them are
        // re-raised on every change.
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            NewCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
            ImportFromExcelCommand.RaiseCanExecuteChanged();
            ExportToExcelCommand.RaiseCanExecuteChanged();
        }
    }

    public string DeleteBlockedReason => _selectedCustomerHasInvoices
        ? "This customer has linked invoices and cannot be deleted."
        : string.Empty;

    /// <summary>
    /// Replaces the master list and refilters it. The constructor, SaveCustomerAsync and
    /// DeleteCustomerAsync call it. When preferredSelectionId is null and no current selection
    /// survives, selectFirstIfNoPreferred decides between selecting the first visible row and
    /// leaving the form blank.
    /// </summary>
    public void LoadSnapshot(DashboardSnapshot snapshot, Guid? preferredSelectionId = null, bool selectFirstIfNoPreferred = true)
    {
        _allCustomers.Clear();
        _allCustomers.AddRange(snapshot.Customers.OrderBy(customer => customer.Name));
        ApplyFilter(preferredSelectionId, selectFirstIfNoPreferred);
        RaisePropertyChanged(nameof(CustomerCountText));
        RaisePropertyChanged(nameof(HeaderSubtitle));
    }

    /// <summary>
    /// Setting SelectedCustomer to null only reaches LoadBlankCustomer if something was selected.
    /// The explicit call below covers the case where nothing was.
    /// </summary>
    private void CreateNewCustomer()
    {
        _customerId = Guid.NewGuid();
        _isExistingCustomer = false;
        SelectedCustomer = null;
        LoadBlankCustomer();
        StatusMessage = "New customer ready.";
        DeleteCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(HeaderSubtitle));
    }

    private async Task SaveCustomerAsync()
    {
        // Re-checks the predicate because the method can be reached while it is false;
        // whitespace-only required fields count as missing.
        if (!CanSaveCustomer())
        {
            StatusMessage = "Customer name and billing address are required.";
            return;
        }

        IsBusy = true;
        try
        {
            var customer = BuildCustomer();
            // ConfigureAwait(true) resumes on the captured UI context, so the collection and
            // property updates that follow run where bound controls expect them.
            await _customerService.SaveAsync(customer).ConfigureAwait(true);
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            // Reselects the saved customer by id. If the current search hides it, the selection
            // falls back to the first visible row.
            LoadSnapshot(snapshot, customer.Id);
            // Overrides any fallback from LoadSnapshot. If the saved customer is hidden by the
            // search, this sets the selection to null and blanks the form.
            SelectedCustomer = Customers.FirstOrDefault(existing => existing.Id == customer.Id);
            StatusMessage = $"Saved {customer.Name}.";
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

    private void ImportFromExcel()
    {
        // The wizard receives an array copy of the master list plus both services and the refresh
        // callback. It returns a nullable bool, and only an explicit true counts as a completed
        // import.
        var imported = ExcelImportWizard.ShowCustomers(
            System.Windows.Application.Current?.MainWindow,
            _allCustomers.ToArray(),
            _workspaceService,
            _customerService,
            _refreshWorkspace);
        if (imported == true)
        {
            StatusMessage = "Customer Excel import completed.";
        }
    }

    private void ExportToExcel()
    {
        // The suggested file name embeds today's date as yyyyMMdd.
        var saveDialog = new SaveFileDialog
        {
            Title = "Export customers to Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"Customers_{DateTime.Now:yyyyMMdd}.xlsx",
        };
        // ShowDialog returns a nullable bool; cancelling or closing the dialog yields something
        // other than true and nothing is written.
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Writes every customer in the master list, regardless of the current search.
            CustomerSpreadsheet.ExportAll(saveDialog.FileName, _allCustomers);
            StatusMessage = $"Exported {_allCustomers.Count} customer(s) to Excel.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Export failed: {exception.Message}";
        }
    }

    private async Task DeleteCustomerAsync()
    {
        // Shows a message only when deletion is blocked by linked invoices; any other failed
        // precondition returns silently.
        if (!CanDeleteCustomer() || SelectedCustomer is null)
        {
            if (_selectedCustomerHasInvoices)
            {
                StatusMessage = DeleteBlockedReason;
            }

            return;
        }

        IsBusy = true;
        try
        {
            // Id and name are captured before any await because reloading the snapshot later
            // replaces the selection.
            var selectedCustomerId = SelectedCustomer.Id;
            var selectedCustomerName = SelectedCustomer.Name;
            // Re-checks at delete time instead of trusting the cached flag, which may be stale or
            // still pending from the background check.
            if (await _customerService.HasInvoicesAsync(selectedCustomerId).ConfigureAwait(true))
            {
                _selectedCustomerHasInvoices = true;
                DeleteCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(DeleteBlockedReason));
                StatusMessage = DeleteBlockedReason;
                return;
            }

            await _customerService.DeleteAsync(selectedCustomerId).ConfigureAwait(true);
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            // Blanks the form before reloading. With no preferred id and auto-select off, the
            // deleted customer's stale selection is not found in the new list, so the selection
            // becomes null and the form stays blank.
            LoadBlankCustomer();
            LoadSnapshot(snapshot, null, false);
            StatusMessage = $"Deleted {selectedCustomerName}.";
            await _refreshWorkspace(snapshot).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Delete failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSaveCustomer()
    {
        return !IsBusy &&
               !string.IsNullOrWhiteSpace(CustomerName) &&
               !string.IsNullOrWhiteSpace(BillingLine1) &&
               !string.IsNullOrWhiteSpace(BillingCity) &&
               !string.IsNullOrWhiteSpace(BillingState) &&
               !string.IsNullOrWhiteSpace(BillingPostalCode);
    }

    private bool CanDeleteCustomer()
    {
        // Delete needs a loaded existing customer and no known invoice links. The flag comes from
        // the asynchronous check, and DeleteCustomerAsync verifies it again.
        return !IsBusy && _isExistingCustomer && SelectedCustomer is not null && !_selectedCustomerHasInvoices;
    }

    private void LoadCustomerIntoForm(Customer customer)
    {
        // The id is set first so the invoice check started at the end of this method matches
        // _customerId when its result arrives.
        _customerId = customer.Id;
        _isExistingCustomer = true;
        CustomerName = customer.Name;
        GstNumber = customer.GstNumber ?? string.Empty;
        PanNumber = customer.PanNumber ?? string.Empty;
        PhoneNumber = customer.PhoneNumber ?? string.Empty;
        Email = customer.Email ?? string.Empty;
        BillingLine1 = customer.BillingAddress.Line1;
        BillingLine2 = customer.BillingAddress.Line2 ?? string.Empty;
        BillingCity = customer.BillingAddress.City;
        BillingState = customer.BillingAddress.State;
        BillingPostalCode = customer.BillingAddress.PostalCode;
        BillingCountry = customer.BillingAddress.Country;
        // A customer without a shipping address shows blank shipping fields with the default
        // country.
        ShippingLine1 = customer.ShippingAddress?.Line1 ?? string.Empty;
        ShippingLine2 = customer.ShippingAddress?.Line2 ?? string.Empty;
        ShippingCity = customer.ShippingAddress?.City ?? string.Empty;
        ShippingState = customer.ShippingAddress?.State ?? string.Empty;
        ShippingPostalCode = customer.ShippingAddress?.PostalCode ?? string.Empty;
        ShippingCountry = customer.ShippingAddress?.Country ?? "India";
        // Fire-and-forget: the task is discarded because the method catches its own exceptions and
        // reports them through StatusMessage.
        _ = RefreshInvoiceLinkStateAsync(customer.Id);
        RaisePropertyChanged(nameof(HeaderSubtitle));
    }

    private void LoadBlankCustomer()
    {
        // A fresh id on every reset keeps a save from a blank form from overwriting the customer
        // shown before.
        _customerId = Guid.NewGuid();
        _isExistingCustomer = false;
        _selectedCustomerHasInvoices = false;
        CustomerName = string.Empty;
        GstNumber = string.Empty;
        PanNumber = string.Empty;
        PhoneNumber = string.Empty;
        Email = string.Empty;
        BillingLine1 = string.Empty;
        BillingLine2 = string.Empty;
        BillingCity = string.Empty;
        BillingState = string.Empty;
        BillingPostalCode = string.Empty;
        BillingCountry = "India";
        ShippingLine1 = string.Empty;
        ShippingLine2 = string.Empty;
        ShippingCity = string.Empty;
        ShippingState = string.Empty;
        ShippingPostalCode = string.Empty;
        ShippingCountry = "India";
        DeleteCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(HeaderSubtitle));
        RaisePropertyChanged(nameof(DeleteBlockedReason));
    }

    /// <summary>
    /// Queries the service and applies the result only if the form still shows that customer. For
    /// example, if A is selected and then B before A's check returns, A's answer no longer matches
    /// _customerId and is dropped. A failure leaves the flag unchanged.
    /// </summary>
    private async Task RefreshInvoiceLinkStateAsync(Guid customerId)
    {
        try
        {
            var hasInvoices = await _customerService.HasInvoicesAsync(customerId).ConfigureAwait(true);
            if (customerId != _customerId)
            {
                return;
            }

            _selectedCustomerHasInvoices = hasInvoices;
            DeleteCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(DeleteBlockedReason));
        }
        catch (Exception exception)
        {
            StatusMessage = $"Could not verify invoice links: {exception.Message}";
        }
    }

    private void ApplyFilter(Guid? preferredSelectionId, bool selectFirstIfNoPreferred)
    {
        // Search is trimmed and matched case-insensitively as a substring of name, GST number,
        // phone or email. Null optional fields never match, and blank text shows every customer.
        var normalizedSearch = SearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(normalizedSearch)
            ? _allCustomers
            : _allCustomers.Where(customer =>
                customer.Name.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase) ||
                customer.GstNumber?.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase) == true ||
                customer.PhoneNumber?.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase) == true ||
                customer.Email?.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase) == true).ToList();

        Customers.Clear();
        foreach (var customer in filtered)
        {
            Customers.Add(customer);
        }
        RaisePropertyChanged(nameof(CustomerCountText));

        // Selection priority: the preferred id, then the current selection's id, then the first
        // visible row when auto-select is allowed.
        Customer? selection = null;
        if (preferredSelectionId.HasValue)
        {
            selection = Customers.FirstOrDefault(customer => customer.Id == preferredSelectionId.Value);
        }
        else if (_selectedCustomer is not null)
        {
            selection = Customers.FirstOrDefault(customer => customer.Id == _selectedCustomer.Id);
        }

        if (selection is null && selectFirstIfNoPreferred && Customers.Count > 0)
        {
            selection = Customers[0];
        }

        // Assigning through the setter loads the form. When the selection is already the same
        // object, nothing is reloaded.
        if (!ReferenceEquals(SelectedCustomer, selection))
        {
            if (selection is not null)
            {
                // Clearing the field first guarantees that the setter sees a change from null and
                // reloads the form, whatever equality SetProperty applies between the old and new
                // objects.
                _selectedCustomer = null;
            }

            SelectedCustomer = selection;
        }
        else if (selection is null)
        {
            // Both sides are null here, so the setter would not run; the form is reset to blanks
            // explicitly instead.
            LoadBlankCustomer();
        }

        DeleteCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
    }

    private Customer BuildCustomer()
    {
        var billingAddress = new Address(
            BillingLine1.Trim(),
            string.IsNullOrWhiteSpace(BillingLine2) ? null : BillingLine2.Trim(),
            BillingCity.Trim(),
            BillingState.Trim(),
            BillingPostalCode.Trim(),
            string.IsNullOrWhiteSpace(BillingCountry) ? "India" : BillingCountry.Trim());

        Address? shippingAddress = null;
        if (!string.IsNullOrWhiteSpace(ShippingLine1) ||
            !string.IsNullOrWhiteSpace(ShippingCity) ||
            !string.IsNullOrWhiteSpace(ShippingState) ||
            !string.IsNullOrWhiteSpace(ShippingPostalCode))
        {
            shippingAddress = new Address(
                ShippingLine1.Trim(),
                string.IsNullOrWhiteSpace(ShippingLine2) ? null : ShippingLine2.Trim(),
                ShippingCity.Trim(),
                ShippingState.Trim(),
                ShippingPostalCode.Trim(),
                string.IsNullOrWhiteSpace(ShippingCountry) ? "India" : ShippingCountry.Trim());
        }

        return new Customer(
            _customerId,
            CustomerName.Trim(),
            billingAddress,
            shippingAddress,
            string.IsNullOrWhiteSpace(GstNumber) ? null : GstNumber.Trim(),
            string.IsNullOrWhiteSpace(PanNumber) ? null : PanNumber.Trim(),
            string.IsNullOrWhiteSpace(PhoneNumber) ? null : PhoneNumber.Trim(),
            string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
            false);
    }
}
