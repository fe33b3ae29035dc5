/*
 * Integration tests that run a real ProformaAppServices against a temporary app-data folder. Each
 * test calls StartAsync first, which initializes the workspace and seeds sample data. The test
 * then saves or deletes records through a service and checks the result by reloading a
 * DashboardSnapshot. xUnit creates a new class instance for each test, so every test gets its own
 * folder and database. Dispose releases pooled SQLite connections before deleting that folder.
 */
using Microsoft.Data.Sqlite;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.Core.Tests;

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// Formatting the Guid with "N" gives 32 hex digits and no hyphens, so each instance has its
    /// own folder name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pg-repo-" + Guid.NewGuid().ToString("N"));
    private readonly ProformaAppServices _services;

    public RepositoryTests()
    {
        _services = Create();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open. Clearing the pools first lets
        // the recursive delete remove the file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task FirstStart_SeedsSampleDataOnce()
    {
        var snapshot = await StartAsync();
        Assert.Equal("Proforma Generator", snapshot.Company.Name);
        Assert.Equal(2, snapshot.Customers.Count);
        Assert.Equal(3, snapshot.Products.Count);
        // The sample data holds three invoices, numbered 00001 to 00003 for 2026. The numbering
        // test below continues from these.
        Assert.Equal(["PI-2026-00001", "PI-2026-00002", "PI-2026-00003"], snapshot.Invoices.Select(invoice => invoice.InvoiceNumber));
        Assert.Equal(2, snapshot.DocumentTemplates.Count);

        // This deletes one seeded product, then builds a second services graph on the same folder
        // and initializes it again. A count of 2 rather than 3 shows that the second start did not
        // reseed.
        await _services.Products.DeleteAsync("PRD-2004");
        var second = Create();
        await second.Workspace.InitializeAsync();
        Assert.Equal(2, (await second.Workspace.LoadSnapshotAsync()).Products.Count);
    }

    [Fact]
    public async Task Invoice_ReloadsAsSavedWithCustomerAsItWasAndDeletes()
    {
        var snapshot = await StartAsync();
        var customer = snapshot.Customers[0];
        // These fields are changed from their defaults so that the round trip covers them. The
        // company on the invoice gets its own terms path.
        var invoice = NewInvoice(snapshot, "PI-2026-00042") with
        {
            Company = snapshot.Company with { TermsDocumentPath = "terms.pdf" }, Freight = 150m, Status = DocumentStatus.Issued, Notes = "Rush"
        };
        await _services.Invoices.SaveAsync(invoice);
        await _services.Customers.SaveAsync(customer with { Name = "Renamed Ltd" });

        var loaded = (await _services.Workspace.LoadSnapshotAsync()).Invoices.Single(item => item.InvoiceNumber == invoice.InvoiceNumber);
        Assert.Equal(invoice.Items, loaded.Items);
        Assert.Equal(invoice with { Items = loaded.Items, Company = loaded.Company }, loaded);
        Assert.Equal(invoice.GrandTotal, loaded.GrandTotal);
        Assert.Equal(customer, loaded.Customer);
        Assert.Equal(invoice.Company, loaded.Company);

        await _services.Invoices.DeleteAsync(invoice.InvoiceNumber);
        Assert.DoesNotContain((await _services.Workspace.LoadSnapshotAsync()).Invoices, item => item.InvoiceNumber == invoice.InvoiceNumber);
    }

    [Fact]
    public async Task Customers_SaveUpdateDeleteAndReportInvoices()
    {
        var snapshot = await StartAsync();
        var customer = new Customer(Guid.NewGuid(), "Zen Traders", new Address("1 Beach Road", string.Empty, "Chennai", "Tamil Nadu", "600001"), GstNumber: "33ABCDE1234F1Z5");
        await _services.Customers.SaveAsync(customer);
        // Saving again with the same Id updates the customer. The count of 3 (two seeded plus this
        // one) shows that no second row was added.
        var updated = customer with { Email = "buy@zen.local", IsTaxExempt = true };
        await _services.Customers.SaveAsync(updated);

        var customers = (await _services.Workspace.LoadSnapshotAsync()).Customers;
        Assert.Equal(3, customers.Count);
        Assert.Contains(updated, customers);
        Assert.False(await _services.Customers.HasInvoicesAsync(customer.Id));
        // The first seeded customer is expected to have invoices from the sample data, while the
        // new customer has none.
        Assert.True(await _services.Customers.HasInvoicesAsync(snapshot.Customers[0].Id));

        await _services.Customers.DeleteAsync(customer.Id);
        Assert.DoesNotContain((await _services.Workspace.LoadSnapshotAsync()).Customers, item => item.Id == customer.Id);
    }

    [Fact]
    public async Task Products_SaveUpdateDeleteAndReportUse()
    {
        await StartAsync();
        var product = new Product("PRD-9000", "Cable", "Shielded cable", "8544", "m", 12.75m, 6m, 6m, 12m, "Hardware");
        await _services.Products.SaveAsync(product);
        // The update changes the rate and adds a barcode. The count of 4 (three seeded plus one)
        // shows that the second save replaced the product by item code.
        var updated = product with { Rate = 13.5m, Barcode = "890123" };
        await _services.Products.SaveAsync(updated);

        var products = (await _services.Workspace.LoadSnapshotAsync()).Products;
        Assert.Equal(4, products.Count);
        Assert.Contains(updated, products);
        Assert.False(await _services.Products.IsUsedInInvoicesAsync(product.ItemCode));
        // PRD-1001 is a seeded product that the sample invoices are expected to reference.
        Assert.True(await _services.Products.IsUsedInInvoicesAsync("PRD-1001"));

        await _services.Products.DeleteAsync(product.ItemCode);
        Assert.DoesNotContain((await _services.Workspace.LoadSnapshotAsync()).Products, item => item.ItemCode == product.ItemCode);
    }

    [Fact]
    public async Task CompanyProfile_IsSavedAndReloaded()
    {
        var snapshot = await StartAsync();
        // The bank and terms fields are changed along with the name, so the reload is checked
        // against more than the name.
        var company = snapshot.Company with { Name = "Sahyadri Controls", BankName = "SBI", TermsAndConditions = "Net 30" };
        await _services.Company.SaveAsync(company);

        Assert.Equal(company, (await _services.Workspace.LoadSnapshotAsync()).Company);
    }

    [Fact]
    public async Task Templates_SaveReloadWithItemsAndDelete()
    {
        var snapshot = await StartAsync();
        var template = DocumentTemplate.Create("Cable kit", NewInvoice(snapshot, "PI-X-1").Items, "Two lines", freight: 40m);
        await _services.DocumentTemplates.SaveAsync(template);

        var loaded = (await _services.Workspace.LoadSnapshotAsync()).DocumentTemplates.Single(item => item.Id == template.Id);
        Assert.Equal(template.Items, loaded.Items);
        Assert.Equal(template with { Items = loaded.Items }, loaded);

        await _services.DocumentTemplates.DeleteAsync(template.Id);
        Assert.DoesNotContain((await _services.Workspace.LoadSnapshotAsync()).DocumentTemplates, item => item.Id == template.Id);
    }

    [Fact]
    public async Task Numbering_IsSequentialSkipsTakenNumbersAndRestartsEachFinancialYear()
    {
        var snapshot = await StartAsync();
        var august = new DateOnly(2026, 8, 1);
        // The seeded numbers run up to 00003, so the next number for August 2026 is 00004. Each
        // call uses up its number, so the next call returns 00005.
        Assert.Equal("PI-2026-00004", await _services.Numbering.GetNextDocumentNumberAsync(DocumentType.Proforma, august));
        Assert.Equal("PI-2026-00005", await _services.Numbering.GetNextDocumentNumberAsync(DocumentType.Proforma, august));
        // Saving 00006 directly takes that number, so the following call skips it and returns
        // 00007.
        await _services.Invoices.SaveAsync(NewInvoice(snapshot, "PI-2026-00006"));
        Assert.Equal("PI-2026-00007", await _services.Numbering.GetNextDocumentNumberAsync(DocumentType.Proforma, august));
        // 1 April 2027 falls in a new financial year, so the year part becomes 2027 and the
        // counter starts again at 00001.
        Assert.Equal("PI-2027-00001", await _services.Numbering.GetNextDocumentNumberAsync(DocumentType.Proforma, new DateOnly(2027, 4, 1)));
    }

    [Fact]
    public async Task Lifecycle_SavesRecordCreatedEditedIssuedCancelledAndFirstSaveAfterDuplicate()
    {
        var snapshot = await StartAsync();
        var invoice = NewInvoice(snapshot, "PI-2026-00050");
        await _services.Invoices.SaveAsync(invoice);
        await _services.Invoices.SaveAsync(invoice with { Status = DocumentStatus.Issued });
        await _services.Invoices.SaveAsync(invoice with { Status = DocumentStatus.Cancelled });

        var events = await _services.DocumentLifecycle.GetEventsAsync(DocumentType.Proforma, invoice.InvoiceNumber);
        // Three saves record five events. The first save is Created. Each save that changes the
        // status records Edited and then the status event.
        Assert.Equal(
            [DocumentEventType.Created, DocumentEventType.Edited, DocumentEventType.Issued, DocumentEventType.Edited, DocumentEventType.Cancelled],
            events.Select(item => item.EventType));
        // The Cancelled event keeps the status it moved from, which is Issued after the second
        // save.
        Assert.Equal(DocumentStatus.Issued, events[4].FromStatus);

        // A duplicate is recorded for the new number before it is first saved. Because of that,
        // the first save is logged as an Edited event at index 1 with this detail text, not as
        // Created.
        await _services.DocumentLifecycle.RecordDuplicatedAsync("PI-2026-00051", invoice.InvoiceNumber);
        await _services.Invoices.SaveAsync(invoice with { InvoiceNumber = "PI-2026-00051" });
        var duplicate = await _services.DocumentLifecycle.GetEventsAsync(DocumentType.Proforma, "PI-2026-00051");
        Assert.Equal(DocumentEventType.Edited, duplicate[1].EventType);
        Assert.Equal("First save after duplicate", duplicate[1].Details);
    }

    [Fact]
    public async Task Backup_RestoreBringsSavedDataBack()
    {
        var snapshot = await StartAsync();
        // The backup folder sits inside _root, so Dispose removes the backup files too.
        _services.Backup.SavePreferences(BackupPreferences.CreateDefault() with { FolderPath = Path.Combine(_root, "my-backups") });
        await _services.Invoices.SaveAsync(NewInvoice(snapshot, "PI-2026-00077"));
        var backupPath = await _services.Backup.CreateBackupAsync();
        // The invoice is deleted after the backup is taken. Finding it again after the restore
        // proves that the restore brought back the backed-up data.
        await _services.Invoices.DeleteAsync("PI-2026-00077");

        Assert.True((await _services.Backup.RestoreBackupAsync(backupPath)).Succeeded);
        Assert.Contains((await _services.Workspace.LoadSnapshotAsync()).Invoices, item => item.InvoiceNumber == "PI-2026-00077");
    }

    /// <summary>
    /// Each call builds a separate services graph on the same folder. The seeding test relies on
    /// this to simulate a second start.
    /// </summary>
    private ProformaAppServices Create() => ProformaAppServices.Create(appData: new ProformaAppDataPaths(_root));

    private async Task<DashboardSnapshot> StartAsync()
    {
        await _services.Workspace.InitializeAsync();
        return await _services.Workspace.LoadSnapshotAsync();
    }

    /// <summary>
    /// This needs a seeded snapshot with at least three products. It uses the first customer and
    /// two lines: product 0 with quantity 3, and product 2 with quantity 1 and an explicit 125.5.
    /// </summary>
    private static ProformaInvoice NewInvoice(DashboardSnapshot snapshot, string number) => new(
        number,
        new DateOnly(2026, 8, 1),
        snapshot.Company,
        snapshot.Customers[0],
        [InvoiceLineItem.FromProduct(snapshot.Products[0], 3m), InvoiceLineItem.FromProduct(snapshot.Products[2], 1m, 125.5m)]);
}
