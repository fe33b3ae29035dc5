/*
 * Runs the product catalog screen. It keeps a full copy of the products sorted by name, a
 * search-filtered view for the list, and an edit form for the selected or new product. Selecting a
 * product copies it into the form fields. Saving or deleting calls the product service, reloads a
 * fresh workspace snapshot, rebuilds the list and then hands the snapshot to the refresh callback.
 * A background invoice-link check decides whether delete is allowed, and IsBusy disables every
 * command while a save or delete runs.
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

public sealed class ProductManagementViewModel : ViewModelBase
{
    private readonly IProductService _productService;
    private readonly IWorkspaceService _workspaceService;
    private readonly ProformaAppDataPaths _appData;
    /// <summary>
    /// Called after a save or delete with the freshly loaded snapshot so the rest of the workspace
    /// can update; the import wizard also receives it.
    /// </summary>
    private readonly Func<DashboardSnapshot, Task> _refreshWorkspace;
    /// <summary>
    /// Every product from the last snapshot, sorted by name; Products holds only the subset that
    /// matches SearchText.
    /// </summary>
    private readonly List<Product> _allProducts = [];
    private Product? _selectedProduct;
    private string _searchText = string.Empty;
    private string _itemCode = string.Empty;
    private string _productName = string.Empty;
    private string _description = string.Empty;
    private string _hsnCode = string.Empty;
    private string _unit = "Nos";
    private decimal _rate;
    private decimal _cgstPercent = 9m;
    private decimal _sgstPercent = 9m;
    private decimal _igstPercent = 18m;
    private string _category = string.Empty;
    private string _barcode = string.Empty;
    private string _photoPath = string.Empty;
    private string _statusMessage = "Ready.";
    /// <summary>
    /// True while the form shows a stored product rather than a new one; it drives HeaderSubtitle
    /// and whether delete is allowed.
    /// </summary>
    private bool _isExistingProduct;
    /// <summary>
    /// Cached result of the invoice-link check for the selected product. It is reset to false on
    /// every form load and filled in later by RefreshInvoiceLinkStateAsync.
    /// </summary>
    private bool _selectedProductIsUsed;
    private bool _isBusy;

    public ProductManagementViewModel(
        IProductService productService,
        IWorkspaceService workspaceService,
        ProformaAppDataPaths appData,
        DashboardSnapshot snapshot,
        Func<DashboardSnapshot, Task> refreshWorkspace)
    {
        _productService = productService ?? throw new ArgumentNullException(nameof(productService));
        _workspaceService = workspaceService ?? throw new ArgumentNullException(nameof(workspaceService));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));
        _refreshWorkspace = refreshWorkspace ?? throw new ArgumentNullException(nameof(refreshWorkspace));

        Products = [];
        // Each command's CanExecute reads IsBusy, and the IsBusy setter raises CanExecuteChanged
        // on all seven commands, so a running save or delete greys out the whole screen.
        NewCommand = new RelayCommand(CreateNewProduct, () => !IsBusy);
        SaveCommand = new AsyncRelayCommand(SaveProductAsync, CanSaveProduct);
        DeleteCommand = new AsyncRelayCommand(DeleteProductAsync, CanDeleteProduct);
        ImportFromExcelCommand = new RelayCommand(ImportFromExcel, () => !IsBusy);
        // Export also needs at least one product in the full list, not just in the filtered view;
        // LoadSnapshot re-raises its state after the list changes.
        ExportToExcelCommand = new RelayCommand(ExportToExcel, () => !IsBusy && _allProducts.Count > 0);
        ChoosePhotoCommand = new RelayCommand(ChoosePhoto, () => !IsBusy);
        ClearPhotoCommand = new RelayCommand(() => PhotoPath = string.Empty, () => !IsBusy);

        // Prefers the first product in the snapshot's own order; LoadSnapshot sorts afterwards, so
        // this may not be the top row of the list.
        LoadSnapshot(snapshot, snapshot.Products.FirstOrDefault()?.ItemCode);
    }

    public string SectionTitle => "Product Management";
    /// <summary>
    /// Computed on read, so the values it depends on (ProductName and the existing-product flag)
    /// must raise a change for it themselves.
    /// </summary>
    public string HeaderSubtitle => _isExistingProduct ? $"Editing {ProductName}" : "Create and maintain the item catalog for invoices.";
    public string SaveButtonLabel => "Save product";
    public ObservableCollection<Product> Products { get; }
    /// <summary>
    /// Example: with ten products loaded and a search matching three, this reads "3 visible / 10
    /// total".
    /// </summary>
    public string ProductCountText => $"{Products.Count} visible / {_allProducts.Count} total";
    public bool IsExistingProduct => _isExistingProduct;

    public Product? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // Assigning the same product again does nothing; otherwise the form is refilled, or
            // blanked for null, and the dependent commands re-evaluate.
            if (!SetProperty(ref _selectedProduct, value))
            {
                return;
            }

            if (value is null)
            {
                LoadBlankProduct();
            }
            else
            {
                LoadProductIntoForm(value);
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

            // Passes false, so a search that hides the selected product clears the selection and
            // blanks the form instead of jumping to the first match.
            ApplyFilter(_selectedProduct?.ItemCode, false);
        }
    }

    public string ItemCode
    {
        get => _itemCode;
        set
        {
            if (!SetProperty(ref _itemCode, value))
            {
                return;
            }

            // Item code, name, HSN code, unit and rate each feed CanSaveProduct, so their setters
            // refresh SaveCommand.
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string ProductName
    {
        get => _productName;
        set
        {
            if (!SetProperty(ref _productName, value))
            {
                return;
            }

            // HeaderSubtitle shows the name while editing, so it updates as the user types.
            RaisePropertyChanged(nameof(HeaderSubtitle));
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string HsnCode
    {
        get => _hsnCode;
        set
        {
            if (!SetProperty(ref _hsnCode, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Unit
    {
        get => _unit;
        set
        {
            if (!SetProperty(ref _unit, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public decimal Rate
    {
        get => _rate;
        set
        {
            if (!SetProperty(ref _rate, value))
            {
                return;
            }

            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public decimal CgstPercent
    {
        get => _cgstPercent;
        set => SetProperty(ref _cgstPercent, value);
    }

    public decimal SgstPercent
    {
        get => _sgstPercent;
        set => SetProperty(ref _sgstPercent, value);
    }

    public decimal IgstPercent
    {
        get => _igstPercent;
        set => SetProperty(ref _igstPercent, value);
    }

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    public string Barcode
    {
        get => _barcode;
        set => SetProperty(ref _barcode, value);
    }

    public string PhotoPath
    {
        get => _photoPath;
        private set => SetProperty(ref _photoPath, value);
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
    public RelayCommand ChoosePhotoCommand { get; }
    public RelayCommand ClearPhotoCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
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
            ChoosePhotoCommand.RaiseCanExecuteChanged();
            ClearPhotoCommand.RaiseCanExecuteChanged();
        }
    }

    public string DeleteBlockedReason => _selectedProductIsUsed
        ? "This product is used in invoices and cannot be deleted."
        : string.Empty;

    /// <summary>
    /// Replaces the full list, sorts it by name and rebuilds the filtered view. It keeps
    /// preferredSelectedItemCode, or else the current selection, when that product is still
    /// present; otherwise it selects the first visible product. Callers pass clearMessage as false
    /// after a save or delete so that the outcome message survives the reload.
    /// </summary>
    public void LoadSnapshot(DashboardSnapshot snapshot, string? preferredSelectedItemCode = null, bool clearMessage = true)
    {
        _allProducts.Clear();
        _allProducts.AddRange(snapshot.Products.OrderBy(product => product.Name));
        ApplyFilter(preferredSelectedItemCode, true);
        if (clearMessage)
        {
            StatusMessage = "Ready.";
        }

        ExportToExcelCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(ProductCountText));
        RaisePropertyChanged(nameof(HeaderSubtitle));
    }

    private void CreateNewProduct()
    {
        // Setting null blanks the form only when something was selected, so LoadBlankProduct is
        // also called directly to reset a form that had no selection.
        SelectedProduct = null;
        LoadBlankProduct();
        StatusMessage = "New product ready.";
    }

    private async Task SaveProductAsync()
    {
        // Repeats the CanExecute rule so that a direct call explains what is missing instead of
        // saving an incomplete product.
        if (!CanSaveProduct())
        {
            StatusMessage = "Item code, name, HSN code, unit and a rate of zero or more are required.";
            return;
        }

        IsBusy = true;
        try
        {
            var product = BuildProduct();
            await _productService.SaveAsync(product).ConfigureAwait(true);
            // Reloads from storage rather than patching the list, then reselects the saved item by
            // its trimmed code.
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            LoadSnapshot(snapshot, product.ItemCode, false);
            StatusMessage = $"Saved {product.Name}.";
            // Runs after the local list is rebuilt and reuses the same snapshot, so the workspace
            // is loaded only once per save.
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
        // The wizard gets a copy of the full list plus the services and the refresh callback. Only
        // a result of true is reported; cancel or false leaves the message as it was.
        var imported = ExcelImportWizard.ShowProducts(
            System.Windows.Application.Current.MainWindow,
            _allProducts.ToArray(),
            _workspaceService,
            _productService,
            _refreshWorkspace);
        if (imported == true)
        {
            StatusMessage = "Product Excel import completed.";
        }
    }

    private void ExportToExcel()
    {
        // The default file name is Products_ followed by today's date in yyyyMMdd form.
        var saveDialog = new SaveFileDialog
        {
            Title = "Export products to Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"Products_{DateTime.Now:yyyyMMdd}.xlsx",
        };
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Exports the full list, not the filtered view, so an active search does not limit the
            // file.
            ProductSpreadsheet.ExportAll(saveDialog.FileName, _allProducts);
            StatusMessage = $"Exported {_allProducts.Count} product(s) to Excel.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Export failed: {exception.Message}";
        }
    }

    private void ChoosePhoto()
    {
        // The photo's target path is built from the item code, so a code must exist before a file
        // can be copied.
        if (string.IsNullOrWhiteSpace(ItemCode))
        {
            StatusMessage = "Enter the item code before choosing a photo.";
            return;
        }

        var openDialog = new OpenFileDialog
        {
            Title = "Choose product photo",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (openDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Uses the trimmed code, matching what BuildProduct stores. The copy happens now, but
            // the product refers to it only after Save.
            var destination = _appData.GetProductPhotoPath(ItemCode.Trim(), openDialog.FileName);
            PhotoPath = ProformaAppDataPaths.CopyManagedFile(openDialog.FileName, destination);
            StatusMessage = "Photo added. Save the product to keep it.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Photo copy failed: {exception.Message}";
        }
    }

    private async Task DeleteProductAsync()
    {
        // Checks the rule again here. The blocked-reason message is shown only when the block came
        // from invoice use, not when the screen is busy or nothing is selected.
        if (!CanDeleteProduct() || SelectedProduct is null)
        {
            if (_selectedProductIsUsed)
            {
                StatusMessage = DeleteBlockedReason;
            }

            return;
        }

        IsBusy = true;
        try
        {
            var itemCode = SelectedProduct.ItemCode;
            var productName = SelectedProduct.Name;
            // Asks the service again right before deleting, because the cached flag may be stale
            // or its background check may still be running.
            if (await _productService.IsUsedInInvoicesAsync(itemCode).ConfigureAwait(true))
            {
                // Stores the fresh result so the delete button disables and the reason appears
                // without another query.
                _selectedProductIsUsed = true;
                DeleteCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(DeleteBlockedReason));
                StatusMessage = DeleteBlockedReason;
                return;
            }

            await _productService.DeleteAsync(itemCode).ConfigureAwait(true);
            var snapshot = await _workspaceService.LoadSnapshotAsync().ConfigureAwait(true);
            // Passing null leaves the deleted item's code as the preference, which no longer
            // matches anything. The first remaining product is therefore selected, or the form is
            // blanked when none remain.
            LoadSnapshot(snapshot, null, false);
            StatusMessage = $"Deleted {productName}.";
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

    /// <summary>
    /// Rate may be zero but not negative, and the four strings must contain non-whitespace text;
    /// description, category, barcode and photo are optional.
    /// </summary>
    private bool CanSaveProduct()
    {
        return !IsBusy &&
               !string.IsNullOrWhiteSpace(ItemCode) &&
               !string.IsNullOrWhiteSpace(ProductName) &&
               !string.IsNullOrWhiteSpace(HsnCode) &&
               !string.IsNullOrWhiteSpace(Unit) &&
               Rate >= 0m;
    }

    /// <summary>
    /// Needs a stored product, a live selection, no running operation and no known invoice use.
    /// </summary>
    private bool CanDeleteProduct()
    {
        return !IsBusy && _isExistingProduct && SelectedProduct is not null && !_selectedProductIsUsed;
    }

    private void LoadProductIntoForm(Product product)
    {
        // The used flag is reset before the new check so a previous product's block never carries
        // over to this one.
        SetExistingProduct(true);
        _selectedProductIsUsed = false;
        ItemCode = product.ItemCode;
        ProductName = product.Name;
        Description = product.Description;
        HsnCode = product.HsnCode;
        Unit = product.Unit;
        Rate = product.Rate;
        CgstPercent = product.CgstPercent;
        SgstPercent = product.SgstPercent;
        IgstPercent = product.IgstPercent;
        Category = product.Category ?? string.Empty;
        Barcode = product.Barcode ?? string.Empty;
        PhotoPath = product.PhotoPath ?? string.Empty;
        RaisePropertyChanged(nameof(DeleteBlockedReason));
        // Not awaited: the form fills at once, and the delete state updates when the check
        // completes; the method handles its own exceptions.
        _ = RefreshInvoiceLinkStateAsync(product.ItemCode);
    }

    private void LoadBlankProduct()
    {
        SetExistingProduct(false);
        _selectedProductIsUsed = false;
        ItemCode = string.Empty;
        ProductName = string.Empty;
        Description = string.Empty;
        HsnCode = string.Empty;
        // These defaults repeat the field initializers, so a blank form after editing matches the
        // form a new view model starts with.
        Unit = "Nos";
        Rate = 0m;
        CgstPercent = 9m;
        SgstPercent = 9m;
        IgstPercent = 18m;
        Category = string.Empty;
        Barcode = string.Empty;
        PhotoPath = string.Empty;
        DeleteCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(DeleteBlockedReason));
    }

    private void SetExistingProduct(bool isExisting)
    {
        _isExistingProduct = isExisting;
        RaisePropertyChanged(nameof(IsExistingProduct));
        RaisePropertyChanged(nameof(HeaderSubtitle));
    }

    /// <summary>
    /// Ignores the result if the selection moved to a different item code while the query ran, so a
    /// slow check cannot enable or block delete for the wrong product.
    /// </summary>
    private async Task RefreshInvoiceLinkStateAsync(string itemCode)
    {
        try
        {
            var isUsed = await _productService.IsUsedInInvoicesAsync(itemCode).ConfigureAwait(true);
            if (_selectedProduct?.ItemCode != itemCode)
            {
                return;
            }

            _selectedProductIsUsed = isUsed;
            DeleteCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(DeleteBlockedReason));
        }
        catch (Exception exception)
        {
            // A failed check leaves the flag false, so delete stays available, and
            // DeleteProductAsync still runs its own check before deleting.
            StatusMessage = $"Could not verify invoice links: {exception.Message}";
        }
    }

    /// <summary>
    /// Search is a trimmed, case-insensitive substring match over code, name, description, HSN code
    /// and the optional barcode and category; an empty search shows everything. Example: "ab"
    /// matches a product coded "XAB-1".
    /// </summary>
    private void ApplyFilter(string? preferredItemCode, bool selectFirstIfNoPreferred)
    {
        var search = SearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _allProducts
            : _allProducts.Where(product =>
                product.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                product.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                product.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                product.HsnCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                product.Barcode?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                product.Category?.Contains(search, StringComparison.OrdinalIgnoreCase) == true).ToList();

        Products.Clear();
        foreach (var product in filtered)
        {
            Products.Add(product);
        }
        RaisePropertyChanged(nameof(ProductCountText));

        // An explicit preference wins over the current selection; selectFirstIfNoPreferred applies
        // only when neither is in the filtered list.
        var code = preferredItemCode ?? _selectedProduct?.ItemCode;
        var selection = Products.FirstOrDefault(product => product.ItemCode == code);
        if (selection is null && selectFirstIfNoPreferred && Products.Count > 0)
        {
            selection = Products[0];
        }

        // Compares by reference, so a product from a reloaded list replaces the old selection even
        // when both carry the same item code.
        if (!ReferenceEquals(SelectedProduct, selection))
        {
            if (selection is not null)
            {
                // Clearing the field first makes the setter see a change even when the new object
                // compares equal to the old one, so the form and the invoice-link check reload
                // from it.
                _selectedProduct = null;
            }

            SelectedProduct = selection;
        }

        DeleteCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// An empty description falls back to the product name, and a blank category, barcode or photo
    /// becomes null; PhotoPath is stored untrimmed.
    /// </summary>
    private Product BuildProduct()
    {
        return new Product(
            ItemCode.Trim(),
            ProductName.Trim(),
            string.IsNullOrWhiteSpace(Description) ? ProductName.Trim() : Description.Trim(),
            HsnCode.Trim(),
            Unit.Trim(),
            Rate,
            CgstPercent,
            SgstPercent,
            IgstPercent,
            string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
            string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim(),
            string.IsNullOrWhiteSpace(PhotoPath) ? null : PhotoPath);
    }
}
