/*
 * Builds the read-only data for the dashboard from one DashboardSnapshot, taken at construction.
 * The constructor derives the greeting, the count summary, the recent-document rows and the
 * template rows, then wraps the caller's callbacks as commands. Nothing is recomputed later:
 * counts, lists and can-execute results reflect that single snapshot until a new view model is
 * built. Row commands take the clicked row as their parameter and pass only its invoice number or
 * template id to the callbacks. Amounts are shown in Indian rupee format unless the row names
 * another currency.
 */
using System.Globalization;
using System.Windows;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.App.ViewModels;

public sealed class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// en-IN formats dates and rupee amounts, with lakh grouping such as 1,23,456.
    /// </summary>
    private static readonly CultureInfo IndianCulture = CultureInfo.GetCultureInfo("en-IN");

    public DashboardViewModel(
        DashboardSnapshot snapshot,
        Action<string> openInvoice,
        Func<Task> createNewInvoice,
        Action createNewCustomer,
        Action createNewProduct,
        Func<Task> duplicateLastInvoice,
        Func<string, Task> duplicateInvoice,
        Func<Task> importCustomers,
        Func<Task> importProducts,
        Func<Guid, Task> useDocumentTemplate,
        Func<Guid, Task> deleteDocumentTemplate)
    {
        // Every dependency is required; a missing callback fails here rather than later when a
        // button is clicked.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(openInvoice);
        ArgumentNullException.ThrowIfNull(createNewInvoice);
        ArgumentNullException.ThrowIfNull(createNewCustomer);
        ArgumentNullException.ThrowIfNull(createNewProduct);
        ArgumentNullException.ThrowIfNull(duplicateLastInvoice);
        ArgumentNullException.ThrowIfNull(duplicateInvoice);
        ArgumentNullException.ThrowIfNull(importCustomers);
        ArgumentNullException.ThrowIfNull(importProducts);
        ArgumentNullException.ThrowIfNull(useDocumentTemplate);
        ArgumentNullException.ThrowIfNull(deleteDocumentTemplate);

        CompanyName = snapshot.Company.Name;
        // Uses the local clock once, so the greeting does not change while the dashboard stays
        // open.
        GreetingText = BuildGreeting();
        SubtitleText = string.IsNullOrWhiteSpace(CompanyName)
            ? "Create documents and keep work moving."
            : $"Welcome back to {CompanyName}.";

        var invoiceCount = snapshot.Invoices.Count;
        var customerCount = snapshot.Customers.Count;
        var productCount = snapshot.Products.Count;
        var templateCount = snapshot.DocumentTemplates.Count;
        // Each noun drops its "s" only when its count is exactly 1, for example "1 document · 0
        // customers · 3 products · 1 template".
        SummaryText = $"{invoiceCount} document{(invoiceCount == 1 ? string.Empty : "s")} · {customerCount} customer{(customerCount == 1 ? string.Empty : "s")} · {productCount} product{(productCount == 1 ? string.Empty : "s")} · {templateCount} template{(templateCount == 1 ? string.Empty : "s")}";

        // Newest first. Invoices on the same date are ordered by number, descending and
        // case-insensitively by character code, so "INV-9" comes before "INV-10". At most 12 rows
        // are kept.
        RecentDocuments = snapshot.Invoices
            .OrderByDescending(invoice => invoice.InvoiceDate)
            .ThenByDescending(invoice => invoice.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .Select(invoice => new RecentInvoiceViewModel(
                invoice.InvoiceNumber,
                invoice.Customer.Name,
                invoice.InvoiceDate.ToString("dd MMM yyyy", IndianCulture),
                invoice.Status.ToString(),
                FormatAmount(invoice.CurrencyCode, invoice.GrandTotal)))
            .ToArray();
        HasRecentDocuments = RecentDocuments.Count > 0;
        EmptyRecentText = "No documents yet. Create your first proforma to get started.";

        DocumentTemplates = snapshot.DocumentTemplates
            .OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
            .Select(template => new DocumentTemplateRowViewModel(
                template.Id,
                template.Name,
                string.IsNullOrWhiteSpace(template.Description) ? $"{template.LineCount} line{(template.LineCount == 1 ? string.Empty : "s")}" : template.Description,
                $"{template.LineCount} item{(template.LineCount == 1 ? string.Empty : "s")}",
                FormatAmount(template.CurrencyCode, template.EstimatedTotal)))
            .ToArray();
        HasDocumentTemplates = DocumentTemplates.Count > 0;
        EmptyTemplatesText = "Save a finished package from the invoice editor as a template — then reuse it in seconds.";

        CreateNewInvoiceCommand = new AsyncRelayCommand(createNewInvoice);
        // The open command is only enabled for a non-null row, so openInvoice never receives a
        // null number from it.
        OpenRecentInvoiceCommand = new RelayCommand<RecentInvoiceViewModel>(
            recentInvoice => openInvoice(recentInvoice.InvoiceNumber),
            recentInvoice => recentInvoice is not null);
        DuplicateRecentDocumentCommand = new RelayCommand<RecentInvoiceViewModel>(
            recentInvoice =>
            {
                // Execute can still be called directly with null, so the lambda checks again.
                if (recentInvoice is null)
                {
                    return;
                }

                // The returned task is discarded, so the command returns at once and the
                // duplication runs on its own.
                _ = duplicateInvoice(recentInvoice.InvoiceNumber);
            },
            recentInvoice => recentInvoice is not null);
        CreateNewCustomerCommand = new RelayCommand(createNewCustomer);
        CreateNewProductCommand = new RelayCommand(createNewProduct);
        // The condition reads the snapshot captured by the constructor, so its result stays the
        // same for this instance.
        DuplicateLastCommand = new AsyncRelayCommand(duplicateLastInvoice, () => snapshot.Invoices.Count > 0);
        ImportCustomersCommand = new AsyncRelayCommand(importCustomers);
        ImportProductsCommand = new AsyncRelayCommand(importProducts);
        UseDocumentTemplateCommand = new RelayCommand<DocumentTemplateRowViewModel>(
            row =>
            {
                if (row is null)
                {
                    return;
                }

                _ = useDocumentTemplate(row.TemplateId);
            },
            row => row is not null);
        DeleteDocumentTemplateCommand = new RelayCommand<DocumentTemplateRowViewModel>(
            row =>
            {
                if (row is null)
                {
                    return;
                }

                // The modal prompt blocks until answered. Only Yes deletes; No or closing the box
                // leaves the template.
                var confirmation = MessageBox.Show(
                    $"Delete template “{row.Name}”? This does not delete invoices created from it.",
                    "Delete template",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                _ = deleteDocumentTemplate(row.TemplateId);
            },
            row => row is not null);
    }

    public string CompanyName { get; }

    public string GreetingText { get; }

    public string SubtitleText { get; }

    public string SummaryText { get; }

    public string EmptyRecentText { get; }

    public string EmptyTemplatesText { get; }

    public bool HasRecentDocuments { get; }

    public bool ShowEmptyRecentDocuments => !HasRecentDocuments;

    public bool HasDocumentTemplates { get; }

    public bool ShowEmptyDocumentTemplates => !HasDocumentTemplates;

    public IReadOnlyList<RecentInvoiceViewModel> RecentDocuments { get; }

    /// <summary>
    /// Alias of RecentDocuments that exposes the same list under a second name.
    /// </summary>
    public IReadOnlyList<RecentInvoiceViewModel> RecentInvoices => RecentDocuments;

    public IReadOnlyList<DocumentTemplateRowViewModel> DocumentTemplates { get; }

    public AsyncRelayCommand CreateNewInvoiceCommand { get; }

    public RelayCommand<RecentInvoiceViewModel> OpenRecentInvoiceCommand { get; }

    public RelayCommand<RecentInvoiceViewModel> DuplicateRecentDocumentCommand { get; }

    public RelayCommand CreateNewCustomerCommand { get; }

    public RelayCommand CreateNewProductCommand { get; }

    public AsyncRelayCommand DuplicateLastCommand { get; }

    public AsyncRelayCommand ImportCustomersCommand { get; }

    public AsyncRelayCommand ImportProductsCommand { get; }

    public RelayCommand<DocumentTemplateRowViewModel> UseDocumentTemplateCommand { get; }

    public RelayCommand<DocumentTemplateRowViewModel> DeleteDocumentTemplateCommand { get; }

    private static string BuildGreeting()
    {
        var hour = DateTime.Now.Hour;
        // Hours 0–11 give morning, 12–16 afternoon, and 17–23 evening.
        if (hour < 12)
        {
            return "Good morning";
        }

        if (hour < 17)
        {
            return "Good afternoon";
        }

        return "Good evening";
    }

    private static string FormatAmount(string currencyCode, decimal amount)
    {
        // A blank or null code counts as INR. Other codes are trimmed and upper-cased, so " usd "
        // becomes "USD".
        var normalized = string.IsNullOrWhiteSpace(currencyCode) ? "INR" : currencyCode.Trim().ToUpperInvariant();
        // INR uses the culture's currency format with no decimals. Any other currency is shown as
        // its code plus a whole number formatted by the current culture, for example "USD 1,235"
        // for 1234.5.
        return normalized == "INR"
            ? amount.ToString("C0", IndianCulture)
            : $"{normalized} {amount:N0}";
    }
}

/// <summary>
/// One row in the dashboard's template list. The display texts are already formatted, and
/// TemplateId is what the use and delete commands pass on.
/// </summary>
public sealed record DocumentTemplateRowViewModel(
    Guid TemplateId,
    string Name,
    string DescriptionText,
    string LineCountText,
    string EstimatedTotalText);
