/*
 * Immutable records and one enum that carry display data for navigation entries, quick-search
 * results, placeholder modules and recent-invoice rows; they hold values only.
 */
namespace ProformaGenerator.App.ViewModels;

public sealed record SectionNavItemViewModel(string Key, string ShortLabel, string Title, string Description);

public enum QuickSearchKind
{
    Document,
    Customer,
    Product
}

public sealed record QuickSearchHit(QuickSearchKind Kind, string Id, string Title, string Subtitle, object Payload);

public sealed record ModulePlaceholderViewModel(string Title, string Description);

public sealed record RecentInvoiceViewModel(
    string InvoiceNumber,
    string CustomerName,
    string DateText,
    string StatusText,
    string AmountText);
