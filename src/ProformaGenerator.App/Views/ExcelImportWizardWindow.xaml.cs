/*
 * Opens the spreadsheet import wizard as a modal dialog for either customers or products. Each
 * entry point builds the view model with the other kind's list empty and its service null. It then
 * sets the owner and returns the value of ShowDialog. The window closes itself when the view model
 * raises RequestClose, using the flag it receives as the dialog result.
 */
using System.Windows;
using ProformaGenerator.App.ViewModels;
using ProformaGenerator.Core.Import;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.App.Views;

public static class ExcelImportWizard
{
    public static bool? ShowCustomers(
        Window owner,
        IReadOnlyList<Customer> existingCustomers,
        IWorkspaceService workspaceService,
        ICustomerService customerService,
        Func<DashboardSnapshot, Task> refreshWorkspace)
    {
        var viewModel = new ExcelImportWizardViewModel(
            SpreadsheetImportKind.Customers,
            existingCustomers,
            Array.Empty<Product>(),
            workspaceService,
            customerService,
            null,
            refreshWorkspace);
        var window = new ExcelImportWizardWindow(viewModel)
        {
            Owner = owner
        };

        return window.ShowDialog();
    }

    public static bool? ShowProducts(
        Window owner,
        IReadOnlyList<Product> existingProducts,
        IWorkspaceService workspaceService,
        IProductService productService,
        Func<DashboardSnapshot, Task> refreshWorkspace)
    {
        var viewModel = new ExcelImportWizardViewModel(
            SpreadsheetImportKind.Products,
            Array.Empty<Customer>(),
            existingProducts,
            workspaceService,
            null,
            productService,
            refreshWorkspace);
        var window = new ExcelImportWizardWindow(viewModel)
        {
            Owner = owner
        };

        return window.ShowDialog();
    }
}

public partial class ExcelImportWizardWindow : Window
{
    public ExcelImportWizardWindow(ExcelImportWizardViewModel viewModel)
    {
        InitializeComponent();
        // A null view model fails here with ArgumentNullException, before the close handler is
        // attached.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        viewModel.RequestClose += completed =>
        {
            // The flag becomes what ShowDialog returns to the caller: true or false.
            DialogResult = completed;
            Close();
        };
    }
}
