/*
 * Holds the application's service graph as one object and offers two static entry points. Create
 * builds a single SQLite repository, makes sure the AppData folders exist, and wires every
 * repository-backed service to that same instance; the invoice service and the DocumentLifecycle
 * property share one lifecycle service. TryAutomaticDailyBackupAsync works apart from that graph,
 * building only a backup service over the local AppData database and turning any exception into a
 * result value instead of throwing.
 */
using System;
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Shared composition. Builds a SQLite repository
/// and the domain/cross-cutting services.
/// </summary>
public sealed class ProformaAppServices
{
    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException, so a built
    /// instance never exposes a null service.
    /// </summary>
    public ProformaAppServices(
        ProformaAppDataPaths appData,
        IWorkspaceService workspace,
        ICompanyService company,
        IInvoiceService invoices,
        ICustomerService customers,
        IProductService products,
        INumberingService numbering,
        ITaxService tax,
        IDocumentService documents,
        IBackupService backup,
        IDocumentTemplateService documentTemplates,
        IDocumentLifecycleService documentLifecycle)
    {
        AppData = appData ?? throw new ArgumentNullException(nameof(appData));
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Company = company ?? throw new ArgumentNullException(nameof(company));
        Invoices = invoices ?? throw new ArgumentNullException(nameof(invoices));
        Customers = customers ?? throw new ArgumentNullException(nameof(customers));
        Products = products ?? throw new ArgumentNullException(nameof(products));
        Numbering = numbering ?? throw new ArgumentNullException(nameof(numbering));
        Tax = tax ?? throw new ArgumentNullException(nameof(tax));
        Documents = documents ?? throw new ArgumentNullException(nameof(documents));
        Backup = backup ?? throw new ArgumentNullException(nameof(backup));
        DocumentTemplates = documentTemplates ?? throw new ArgumentNullException(nameof(documentTemplates));
        DocumentLifecycle = documentLifecycle ?? throw new ArgumentNullException(nameof(documentLifecycle));
    }

    public ProformaAppDataPaths AppData { get; }

    public IWorkspaceService Workspace { get; }

    public ICompanyService Company { get; }

    public IInvoiceService Invoices { get; }

    public ICustomerService Customers { get; }

    public IProductService Products { get; }

    public INumberingService Numbering { get; }

    public ITaxService Tax { get; }

    public IDocumentService Documents { get; }

    public IBackupService Backup { get; }

    public IDocumentTemplateService DocumentTemplates { get; }

    public IDocumentLifecycleService DocumentLifecycle { get; }

    /// <summary>
    /// Creates the default SQLite-backed service graph. Pass <paramref name="databasePath"/> to
    /// target a different file; otherwise <see cref="SqliteProformaRepository"/>
    /// resolves the database under AppData.
    /// </summary>
    public static ProformaAppServices Create(
        string? databasePath = null,
        ProformaAppDataPaths? appData = null)
    {
        // Null arguments are passed through; the repository settles the database path and AppData,
        // and the lines below read those resolved values back instead of the arguments.
        var repository = new SqliteProformaRepository(databasePath, appData);
        // The AppData folders exist before the services that read or write beneath the root are
        // built.
        repository.AppData.EnsureCreated();
        var backupPreferencesStore = JsonBackupPreferencesStore.ForAppDataRoot(repository.AppData.Root);
        // Built once so InvoiceService and the DocumentLifecycle property work with the same
        // instance.
        var lifecycle = new DocumentLifecycleService(repository);
        // The backup service is given repository.DatabasePath, the resolved file, so a custom
        // databasePath is also the file that gets backed up.
        return new ProformaAppServices(
            repository.AppData,
            new WorkspaceService(repository),
            new CompanyService(repository),
            new InvoiceService(repository, lifecycle),
            new CustomerService(repository),
            new ProductService(repository),
            new NumberingService(repository),
            new TaxService(),
            new DocumentService(new ProformaPdfExporter()),
            new BackupService(repository.DatabasePath, backupPreferencesStore),
            new DocumentTemplateService(repository),
            lifecycle);
    }

    /// <summary>
    /// Runs the automatic backup for the default app data when the user's backup schedule says it is due.
    /// </summary>
    public static async Task<AutomaticDailyBackupResult> TryAutomaticDailyBackupAsync()
    {
        try
        {
            // Uses the local AppData defaults rather than any path given to Create, so only the
            // default database is backed up here.
            var appData = ProformaAppDataPaths.ForLocalAppData();
            var backup = new BackupService(appData.DatabasePath, JsonBackupPreferencesStore.ForAppDataRoot(appData.Root));
            var result = await backup.RunAutomaticBackupIfDueAsync().ConfigureAwait(false);
            // Success mirrors result.Ran, so it is false with no error when the schedule says no
            // backup is due.
            return new AutomaticDailyBackupResult(result.Ran, result.BackupPath, null);
        }
        catch (Exception exception)
        {
            // Any failure, such as an I/O or preferences error, yields Success false with the
            // exception message and is not rethrown.
            return new AutomaticDailyBackupResult(false, null, exception.Message);
        }
    }
}

/// <summary>
/// Success false with a null Error means nothing was due; a non-null Error means the attempt threw.
/// </summary>
public sealed record AutomaticDailyBackupResult(bool Success, string? BackupPath, string? Error);
