/*
 * Persists the company profile, customers, products, proforma invoices with their lines, reusable
 * templates, numbering counters and document events in one SQLite file. Each public method that
 * touches the database goes through RunAsync, which opens a fresh connection and transaction per
 * call and commits only after the work completes, so multi-statement saves and deletes land
 * together. Most writes use UpsertAsync, a positional INSERT OR REPLACE, so the value order must
 * match the column order in Schema exactly. Reads map columns back by ordinal in that same order.
 * InitializeAsync must run first so the tables exist.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Services;
using static ProformaGenerator.Core.Persistence.InvoiceDocumentSnapshotMapper;

namespace ProformaGenerator.Core.Persistence;

/// <summary>
/// Stores the program's data in one SQLite file. Decimals are kept as invariant text, enums by name.
/// </summary>
public sealed class SqliteProformaRepository : IProformaRepository
{
    /// <summary>
    /// Shared by invoice_items and document_template_items so that SaveItemsAsync and
    /// LoadItemsAsync can serve both. After the key column, the value order in SaveItemsAsync and
    /// the ordinals 1 to 14 in LoadItemsAsync follow this column order.
    /// </summary>
    private const string ItemColumns = """
        line_no INTEGER NOT NULL, item_code TEXT NOT NULL, description TEXT NOT NULL, quantity TEXT NOT NULL,
        unit TEXT NOT NULL, rate TEXT NOT NULL, discount TEXT NOT NULL, gst_percent TEXT NOT NULL, hsn_code TEXT,
        cgst_percent TEXT NOT NULL, sgst_percent TEXT NOT NULL, igst_percent TEXT NOT NULL, cess_percent TEXT NOT NULL,
        tax_treatment TEXT NOT NULL
        """;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the whole text can run on each start without touching
    /// existing tables. The invoices table takes extra columns from SnapshotColumnDefinitions,
    /// which the snapshot mapper's SQL fragments also use.
    /// </summary>
    private static readonly string Schema = $"""
        CREATE TABLE IF NOT EXISTS company_profile (id INTEGER PRIMARY KEY, name TEXT NOT NULL,
            line1 TEXT, line2 TEXT, city TEXT, state TEXT, postal TEXT, country TEXT, logo_path TEXT, gst TEXT, pan TEXT,
            phone TEXT, email TEXT, website TEXT, bank_name TEXT, account_name TEXT, account_number TEXT, ifsc TEXT,
            qr_path TEXT, signature_path TEXT, terms TEXT, terms_document_path TEXT);
        CREATE TABLE IF NOT EXISTS customers (id TEXT PRIMARY KEY, name TEXT NOT NULL,
            bill_line1 TEXT, bill_line2 TEXT, bill_city TEXT, bill_state TEXT, bill_postal TEXT, bill_country TEXT,
            ship_line1 TEXT, ship_line2 TEXT, ship_city TEXT, ship_state TEXT, ship_postal TEXT, ship_country TEXT,
            gst TEXT, pan TEXT, phone TEXT, email TEXT, tax_exempt INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS products (item_code TEXT PRIMARY KEY, name TEXT NOT NULL, description TEXT,
            hsn_code TEXT, unit TEXT, rate TEXT NOT NULL, cgst_percent TEXT NOT NULL, sgst_percent TEXT NOT NULL,
            igst_percent TEXT NOT NULL, category TEXT, barcode TEXT, photo_path TEXT);
        CREATE TABLE IF NOT EXISTS invoices (invoice_number TEXT PRIMARY KEY, invoice_date TEXT NOT NULL,
            company_id INTEGER NOT NULL, customer_id TEXT NOT NULL, freight TEXT NOT NULL, insurance TEXT NOT NULL,
            other_charges TEXT NOT NULL, currency_code TEXT NOT NULL, status TEXT NOT NULL, notes TEXT,
            terms_and_conditions TEXT, {string.Join(", ", SnapshotColumnDefinitions)});
        CREATE TABLE IF NOT EXISTS invoice_items (invoice_number TEXT NOT NULL, {ItemColumns},
            PRIMARY KEY (invoice_number, line_no));
        CREATE TABLE IF NOT EXISTS document_templates (id TEXT PRIMARY KEY, name TEXT NOT NULL, description TEXT,
            freight TEXT NOT NULL, insurance TEXT NOT NULL, other_charges TEXT NOT NULL, currency_code TEXT NOT NULL,
            notes TEXT, terms_and_conditions TEXT, created_at TEXT, updated_at TEXT);
        CREATE TABLE IF NOT EXISTS document_template_items (template_id TEXT NOT NULL, {ItemColumns},
            PRIMARY KEY (template_id, line_no));
        CREATE TABLE IF NOT EXISTS numbering_counters (document_type TEXT NOT NULL, period_key TEXT NOT NULL,
            next_sequence INTEGER NOT NULL, PRIMARY KEY (document_type, period_key));
        CREATE TABLE IF NOT EXISTS document_events (id TEXT PRIMARY KEY, document_type TEXT NOT NULL,
            document_number TEXT NOT NULL, event_type TEXT NOT NULL, occurred_at_ticks INTEGER NOT NULL, details TEXT,
            from_status TEXT, to_status TEXT, related_document_number TEXT);
        """;

    /// <summary>
    /// Built once from the full database path. Every RunAsync call opens a new connection with it.
    /// </summary>
    private readonly string _connectionString;

    public SqliteProformaRepository(string? databasePath = null, ProformaAppDataPaths? appData = null)
    {
        AppData = appData ?? ProformaAppDataPaths.ForLocalAppData();
        // GetFullPath resolves a relative path against the current directory at construction, so
        // later directory changes do not move the database.
        DatabasePath = Path.GetFullPath(databasePath ?? AppData.DatabasePath);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString();
    }

    public ProformaAppDataPaths AppData { get; }

    public string DatabasePath { get; }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The folder is created first because SQLite creates a missing database file but not
        // missing parent directories.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        return RunAsync(async transaction =>
        {
            // The object count is taken before the schema runs. Zero means the file had no tables
            // at all, which is the only case that gets sample data.
            var isNew = Convert.ToInt64(await ScalarAsync(transaction, "SELECT COUNT(*) FROM sqlite_master").ConfigureAwait(false)) == 0;
            await ExecuteAsync(transaction, Schema).ConfigureAwait(false);

            // Seeding shares the schema's transaction. If any save throws, nothing is committed,
            // the file stays empty, and the next start tries again.
            if (isNew)
            {
                var sample = SampleDataFactory.CreateDashboardSnapshot();
                await SaveCompanyAsync(transaction, sample.Company).ConfigureAwait(false);
                foreach (var customer in sample.Customers)
                {
                    await SaveCustomerAsync(transaction, customer).ConfigureAwait(false);
                }

                foreach (var product in sample.Products)
                {
                    await SaveProductAsync(transaction, product).ConfigureAwait(false);
                }

                foreach (var invoice in sample.Invoices)
                {
                    await SaveInvoiceAsync(transaction, invoice).ConfigureAwait(false);
                }

                foreach (var template in sample.DocumentTemplates)
                {
                    await SaveTemplateAsync(transaction, template).ConfigureAwait(false);
                }
            }
        }, cancellationToken);
    }

    public Task<DashboardSnapshot> LoadDashboardSnapshotAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async transaction =>
        {
            // The company profile is always stored under id 1. With no such row, a placeholder
            // profile with blank address fields and the default company terms is used.
            var company = (await QueryAsync(transaction, "SELECT * FROM company_profile WHERE id = 1", ReadCompany).ConfigureAwait(false))
                .FirstOrDefault()
                ?? new CompanyProfile("Your Company", new Address(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty), TermsAndConditions: TermsDefaults.CompanyTerms);
            var customers = await QueryAsync(transaction, "SELECT * FROM customers ORDER BY name", ReadCustomer).ConfigureAwait(false);
            var products = await QueryAsync(transaction, "SELECT * FROM products ORDER BY item_code", ReadProduct).ConfigureAwait(false);
            // Lines for all invoices and templates are loaded in one query each and grouped by
            // key. A document with no lines gets an empty array, because a lookup returns an empty
            // sequence for a missing key.
            var invoiceItems = await LoadItemsAsync(transaction, "invoice_items").ConfigureAwait(false);
            var templateItems = await LoadItemsAsync(transaction, "document_template_items").ConfigureAwait(false);
            var customersById = customers.ToDictionary(customer => customer.Id);
            var invoices = await QueryAsync(
                transaction,
                $"SELECT {SelectHeaderSql} FROM invoices ORDER BY invoice_number",
                r =>
                {
                    // Ordinals here follow the column order in SelectHeaderSql, with column 2
                    // holding the customer id.
                    var customerId = r.GetGuid(2);
                    // Invoices with snapshot data use the company and customer saved with them.
                    // Others use the current company profile and the current customer row.
                    var (invoiceCompany, customer) = HasSnapshot(r) ? ReadParties(r, customerId) : (company, customersById[customerId]);
                    return new ProformaInvoice(
                        r.GetString(0),
                        r.GetFieldValue<DateOnly>(1),
                        invoiceCompany,
                        customer,
                        invoiceItems[r.GetString(0)].ToArray(),
                        r.GetDecimal(3),
                        r.GetDecimal(4),
                        r.GetDecimal(5),
                        r.GetString(6),
                        DocumentStatusParser.Parse(r.GetString(7)),
                        Text(r, 8),
                        Text(r, 9));
                }).ConfigureAwait(false);
            var templates = await QueryAsync(
                transaction,
                "SELECT * FROM document_templates ORDER BY name",
                r => new DocumentTemplate(
                    r.GetGuid(0),
                    r.GetString(1),
                    templateItems[r.GetString(0)].ToArray(),
                    Text(r, 2),
                    r.GetDecimal(3),
                    r.GetDecimal(4),
                    r.GetDecimal(5),
                    r.GetString(6),
                    Text(r, 7),
                    Text(r, 8),
                    r.IsDBNull(9) ? null : r.GetDateTimeOffset(9),
                    r.IsDBNull(10) ? null : r.GetDateTimeOffset(10))).ConfigureAwait(false);
            return new DashboardSnapshot(company, customers, products, invoices, templates);
        }, cancellationToken);

    public Task SaveInvoiceAsync(ProformaInvoice invoice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        return RunAsync(transaction => SaveInvoiceAsync(transaction, invoice), cancellationToken);
    }

    /// <summary>
    /// Both deletes run in one command under one transaction and reuse the $0 parameter. Lines go
    /// first, then the header.
    /// </summary>
    public Task DeleteInvoiceAsync(string invoiceNumber, CancellationToken cancellationToken = default) =>
        RunAsync(
            transaction => ExecuteAsync(transaction, "DELETE FROM invoice_items WHERE invoice_number = $0; DELETE FROM invoices WHERE invoice_number = $0", invoiceNumber),
            cancellationToken);

    public Task SaveCustomerAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return RunAsync(transaction => SaveCustomerAsync(transaction, customer), cancellationToken);
    }

    /// <summary>
    /// Only the customer row is removed. CustomerHasInvoicesAsync is the separate test for existing
    /// invoices that refer to the customer.
    /// </summary>
    public Task DeleteCustomerAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        RunAsync(transaction => ExecuteAsync(transaction, "DELETE FROM customers WHERE id = $0", customerId), cancellationToken);

    public Task<string> GetNextInvoiceNumberAsync(DateOnly invoiceDate, CancellationToken cancellationToken = default) =>
        AllocateDocumentNumberAsync(DocumentType.Proforma, invoiceDate, cancellationToken);

    public Task<string> AllocateDocumentNumberAsync(
        DocumentType documentType,
        DateOnly documentDate,
        CancellationToken cancellationToken = default) =>
        RunAsync(async transaction =>
        {
            // The profile is the built-in default for the type, so all allocations for one type
            // share the same format and period rules.
            var profile = DefaultNumberingProfile(documentType);
            var periodKey = NumberingPeriodResolver.ResolvePeriodKey(profile, documentDate);
            var stored = await ScalarAsync(
                transaction,
                "SELECT next_sequence FROM numbering_counters WHERE document_type = $0 AND period_key = $1",
                documentType,
                periodKey).ConfigureAwait(false);
            // The stored counter is raised to the profile's start sequence if lower, and a missing
            // counter counts as 0. For example, a start of 1 and no row gives sequence 1.
            var sequence = Math.Max(stored is null ? 0 : Convert.ToInt32(stored, CultureInfo.InvariantCulture), profile.StartSequence);
            var number = DocumentNumberFormatter.Format(profile, documentDate, sequence);
            // Numbers already present in the invoices table are skipped. If the stored counter is
            // 5 and number 5 exists, sequence 6 is used and 7 is stored.
            while (Convert.ToInt64(await ScalarAsync(transaction, "SELECT EXISTS(SELECT 1 FROM invoices WHERE invoice_number = $0)", number).ConfigureAwait(false)) == 1)
            {
                number = DocumentNumberFormatter.Format(profile, documentDate, ++sequence);
            }

            // The counter row is replaced with the value after the one used, so the next
            // allocation for this type and period starts there. Reading, checking and writing
            // share one transaction.
            await UpsertAsync(transaction, "numbering_counters", documentType, periodKey, sequence + 1).ConfigureAwait(false);
            return number;
        }, cancellationToken);

    /// <summary>
    /// Profiles are not stored in the database. This always returns the same built-in default as
    /// allocation uses.
    /// </summary>
    public Task<NumberingProfile> GetNumberingProfileAsync(
        DocumentType documentType,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DefaultNumberingProfile(documentType));

    public Task<bool> CustomerHasInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        ExistsAsync("SELECT EXISTS(SELECT 1 FROM invoices WHERE customer_id = $0)", customerId, cancellationToken);

    public Task SaveProductAsync(Product product, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(product);
        return RunAsync(transaction => SaveProductAsync(transaction, product), cancellationToken);
    }

    public Task DeleteProductAsync(string itemCode, CancellationToken cancellationToken = default) =>
        RunAsync(transaction => ExecuteAsync(transaction, "DELETE FROM products WHERE item_code = $0", itemCode), cancellationToken);

    public Task<bool> ProductUsedInInvoicesAsync(string itemCode, CancellationToken cancellationToken = default) =>
        ExistsAsync("SELECT EXISTS(SELECT 1 FROM invoice_items WHERE item_code = $0)", itemCode, cancellationToken);

    public Task SaveCompanyProfileAsync(CompanyProfile company, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(company);
        return RunAsync(transaction => SaveCompanyAsync(transaction, company), cancellationToken);
    }

    public Task SaveDocumentTemplateAsync(DocumentTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        return RunAsync(transaction => SaveTemplateAsync(transaction, template), cancellationToken);
    }

    public Task DeleteDocumentTemplateAsync(Guid templateId, CancellationToken cancellationToken = default) =>
        RunAsync(
            transaction => ExecuteAsync(transaction, "DELETE FROM document_template_items WHERE template_id = $0; DELETE FROM document_templates WHERE id = $0", templateId),
            cancellationToken);

    public Task<DocumentStatus?> TryGetInvoiceStatusAsync(string invoiceNumber, CancellationToken cancellationToken = default) =>
        RunAsync(async transaction =>
        {
            var status = await ScalarAsync(transaction, "SELECT status FROM invoices WHERE invoice_number = $0", invoiceNumber).ConfigureAwait(false);
            // ExecuteScalar gives null when no invoice matches, so a missing invoice yields null
            // rather than an exception.
            return status is string text ? DocumentStatusParser.Parse(text) : (DocumentStatus?)null;
        }, cancellationToken);

    public Task SaveDocumentEventAsync(DocumentEvent documentEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentEvent);
        // Values follow the document_events column order. The time is stored as UTC ticks, an
        // integer, so ordering by that column is chronological.
        return RunAsync(
            transaction => UpsertAsync(
                transaction,
                "document_events",
                documentEvent.Id,
                documentEvent.DocumentType,
                documentEvent.DocumentNumber,
                documentEvent.EventType,
                documentEvent.OccurredAtUtc.UtcTicks,
                documentEvent.Details,
                documentEvent.FromStatus,
                documentEvent.ToStatus,
                documentEvent.RelatedDocumentNumber),
            cancellationToken);
    }

    public Task<IReadOnlyList<DocumentEvent>> LoadDocumentEventsAsync(
        DocumentType documentType,
        string documentNumber,
        CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<DocumentEvent>>(
            async transaction => await QueryAsync(
                transaction,
                "SELECT * FROM document_events WHERE document_type = $0 AND document_number = $1 ORDER BY occurred_at_ticks, rowid",
                r => new DocumentEvent(
                    r.GetGuid(0),
                    documentType,
                    r.GetString(2),
                    Enum.Parse<DocumentEventType>(r.GetString(3)),
                    new DateTimeOffset(r.GetInt64(4), TimeSpan.Zero),
                    Text(r, 5),
                    r.IsDBNull(6) ? null : DocumentStatusParser.Parse(r.GetString(6)),
                    r.IsDBNull(7) ? null : DocumentStatusParser.Parse(r.GetString(7)),
                    Text(r, 8)),
                documentType,
                documentNumber).ConfigureAwait(false),
            cancellationToken);

    private static async Task SaveInvoiceAsync(SqliteTransaction transaction, ProformaInvoice invoice)
    {
        // ON CONFLICT DO UPDATE updates the existing invoice row in place with the columns listed
        // in ConflictUpdateSql, instead of deleting and re-inserting it. BindHeader supplies the
        // parameters the mapper's SQL expects.
        await using (var command = CreateCommand(
            transaction,
            $"INSERT INTO invoices ({InsertColumnSql}) VALUES ({InsertValuesSql}) ON CONFLICT(invoice_number) DO UPDATE SET {ConflictUpdateSql}"))
        {
            BindHeader(command, invoice);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // The lines are rewritten in the same transaction after the header, so a header and its
        // lines are saved together.
        await SaveItemsAsync(transaction, "invoice_items", "invoice_number", invoice.InvoiceNumber, invoice.Items).ConfigureAwait(false);
    }

    /// <summary>
    /// Nineteen values in the customers column order: id, name, six billing fields, six shipping
    /// fields, then gst, pan, phone, email and the tax-exempt flag.
    /// </summary>
    private static Task SaveCustomerAsync(SqliteTransaction transaction, Customer customer) =>
        UpsertAsync(
            transaction,
            "customers",
            [
                customer.Id, customer.Name, .. AddressValues(customer.BillingAddress), .. AddressValues(customer.ShippingAddress),
                customer.GstNumber, customer.PanNumber, customer.PhoneNumber, customer.Email, customer.IsTaxExempt,
            ]);

    private static Task SaveProductAsync(SqliteTransaction transaction, Product product) =>
        UpsertAsync(
            transaction,
            "products",
            product.ItemCode,
            product.Name,
            product.Description,
            product.HsnCode,
            product.Unit,
            product.Rate,
            product.CgstPercent,
            product.SgstPercent,
            product.IgstPercent,
            product.Category,
            product.Barcode,
            product.PhotoPath);

    /// <summary>
    /// The fixed id 1 keeps at most one profile row. Each save replaces it with 22 values in the
    /// company_profile column order.
    /// </summary>
    private static Task SaveCompanyAsync(SqliteTransaction transaction, CompanyProfile company) =>
        UpsertAsync(
            transaction,
            "company_profile",
            [
                1, company.Name, .. AddressValues(company.Address), company.LogoPath, company.GstNumber, company.PanNumber,
                company.PhoneNumber, company.Email, company.Website, company.BankName, company.AccountName,
                company.AccountNumber, company.IfscCode, company.QrCodePath, company.SignaturePath,
                company.TermsAndConditions, company.TermsDocumentPath,
            ]);

    private static async Task SaveTemplateAsync(SqliteTransaction transaction, DocumentTemplate template)
    {
        await UpsertAsync(
            transaction,
            "document_templates",
            template.Id,
            template.Name,
            template.Description,
            template.Freight,
            template.Insurance,
            template.OtherCharges,
            template.CurrencyCode,
            template.Notes,
            template.TermsAndConditions,
            template.CreatedAtUtc,
            template.UpdatedAtUtc).ConfigureAwait(false);
        await SaveItemsAsync(transaction, "document_template_items", "template_id", template.Id, template.Items).ConfigureAwait(false);
    }

    private static async Task SaveItemsAsync(SqliteTransaction transaction, string table, string keyColumn, object key, IReadOnlyList<InvoiceLineItem> items)
    {
        // Existing lines for the key are deleted before inserting, so lines removed from the list
        // do not linger. line_no is the zero-based list index, which also fixes the reload order.
        await ExecuteAsync(transaction, $"DELETE FROM {table} WHERE {keyColumn} = $0", key).ConfigureAwait(false);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            await UpsertAsync(
                transaction,
                table,
                key,
                index,
                item.ItemCode,
                item.Description,
                item.Quantity,
                item.Unit,
                item.Rate,
                item.DiscountAmount,
                item.GstPercent,
                item.HsnCode,
                item.CgstPercent,
                item.SgstPercent,
                item.IgstPercent,
                item.CessPercent,
                item.TaxTreatment).ConfigureAwait(false);
        }
    }

    private static async Task<ILookup<string, InvoiceLineItem>> LoadItemsAsync(SqliteTransaction transaction, string table)
    {
        var rows = await QueryAsync(
            transaction,
            $"SELECT * FROM {table} ORDER BY 1, 2",
            r => (Key: r.GetString(0), Item: new InvoiceLineItem(
                r.GetString(2),
                r.GetString(3),
                r.GetDecimal(4),
                r.GetString(5),
                r.GetDecimal(6),
                r.GetDecimal(7),
                r.GetDecimal(8),
                Text(r, 9),
                r.GetDecimal(10),
                r.GetDecimal(11),
                r.GetDecimal(12),
                r.GetDecimal(13),
                Enum.Parse<TaxTreatment>(r.GetString(14))))).ConfigureAwait(false);
        return rows.ToLookup(row => row.Key, row => row.Item);
    }

    /// <summary>
    /// Any type other than Quotation and TaxInvoice, including Proforma, gets the proforma
    /// defaults.
    /// </summary>
    private static NumberingProfile DefaultNumberingProfile(DocumentType documentType) => documentType switch
    {
        DocumentType.Quotation => NumberingProfile.CreateDefaultQuotation(),
        DocumentType.TaxInvoice => NumberingProfile.CreateDefaultTaxInvoice(),
        _ => NumberingProfile.CreateDefaultProforma(),
    };

    /// <summary>
    /// Ordinals follow company_profile: 0 is id and is skipped, 1 is name, 2 to 7 the address, and
    /// 8 to 21 the remaining text columns in schema order.
    /// </summary>
    private static CompanyProfile ReadCompany(SqliteDataReader r) => new(
        r.GetString(1),
        ReadAddress(r, 2)!,
        Text(r, 8),
        Text(r, 9),
        Text(r, 10),
        Text(r, 11),
        Text(r, 12),
        Text(r, 13),
        Text(r, 14),
        Text(r, 15),
        Text(r, 16),
        Text(r, 17),
        Text(r, 18),
        Text(r, 19),
        Text(r, 20),
        Text(r, 21));

    /// <summary>
    /// Billing address is read from columns 2 to 7 and shipping from 8 to 13. Shipping may come
    /// back null, and column 18 holds the tax-exempt flag.
    /// </summary>
    private static Customer ReadCustomer(SqliteDataReader r) => new(
        r.GetGuid(0),
        r.GetString(1),
        ReadAddress(r, 2)!,
        ReadAddress(r, 8),
        Text(r, 14),
        Text(r, 15),
        Text(r, 16),
        Text(r, 17),
        r.GetBoolean(18));

    /// <summary>
    /// Columns 5 to 8 are the rate and the three tax percentages, stored as invariant text and read
    /// back through GetDecimal.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader r) => new(
        r.GetString(0),
        r.GetString(1),
        Text(r, 2)!,
        Text(r, 3)!,
        Text(r, 4)!,
        r.GetDecimal(5),
        r.GetDecimal(6),
        r.GetDecimal(7),
        r.GetDecimal(8),
        Text(r, 9),
        Text(r, 10),
        Text(r, 11));

    private static Address? ReadAddress(SqliteDataReader r, int start) => r.IsDBNull(start)
        ? null
        : new Address(r.GetString(start), Text(r, start + 1)!, r.GetString(start + 2), r.GetString(start + 3), r.GetString(start + 4), r.GetString(start + 5));

    /// <summary>
    /// A null address still yields six null values, so the positional value count passed to
    /// UpsertAsync stays right.
    /// </summary>
    private static object?[] AddressValues(Address? address) =>
        [address?.Line1, address?.Line2, address?.City, address?.State, address?.PostalCode, address?.Country];

    private static string? Text(SqliteDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);

    /// <summary>
    /// If work throws, the transaction is disposed without commit, which rolls it back. The
    /// cancellation token is observed when opening and committing, not inside work.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<SqliteTransaction, Task<T>> work, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var result = await work(transaction).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Adapts void work to the generic overload with a dummy result, so both share one connection
    /// and transaction path.
    /// </summary>
    private Task RunAsync(Func<SqliteTransaction, Task> work, CancellationToken cancellationToken) =>
        RunAsync(
            async transaction =>
            {
                await work(transaction).ConfigureAwait(false);
                return true;
            },
            cancellationToken);

    /// <summary>
    /// Expects a SELECT EXISTS query, which SQLite answers with 0 or 1.
    /// </summary>
    private Task<bool> ExistsAsync(string sql, object key, CancellationToken cancellationToken) =>
        RunAsync(async transaction => Convert.ToInt64(await ScalarAsync(transaction, sql, key).ConfigureAwait(false)) == 1, cancellationToken);

    /// <summary>
    /// Parameters are named $0, $1 and so on by position. Null becomes DBNull, decimals become
    /// invariant text to keep exact digits, Guids their string form, and enums their names.
    /// Anything else, such as bool or long, is passed to the provider as is.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteTransaction transaction, string sql, params object?[] values)
    {
        var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (var index = 0; index < values.Length; index++)
        {
            command.Parameters.AddWithValue("$" + index, values[index] switch
            {
                null => DBNull.Value,
                decimal number => number.ToString(CultureInfo.InvariantCulture),
                Guid id => id.ToString(),
                Enum value => value.ToString(),
                var value => value,
            });
        }

        return command;
    }

    /// <summary>
    /// Builds one placeholder per value, so three values give "INSERT OR REPLACE INTO t VALUES ($0,
    /// $1, $2)". On a key conflict, SQLite deletes the old row and inserts the new one.
    /// </summary>
    private static Task UpsertAsync(SqliteTransaction transaction, string table, params object?[] values) =>
        ExecuteAsync(transaction, $"INSERT OR REPLACE INTO {table} VALUES ({string.Join(", ", values.Select((_, index) => "$" + index))})", values);

    private static async Task ExecuteAsync(SqliteTransaction transaction, string sql, params object?[] values)
    {
        await using var command = CreateCommand(transaction, sql, values);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task<object?> ScalarAsync(SqliteTransaction transaction, string sql, params object?[] values)
    {
        await using var command = CreateCommand(transaction, sql, values);
        return await command.ExecuteScalarAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The reader is consumed fully and mapped row by row before the command and reader are
    /// disposed, so the returned list does not depend on the open connection.
    /// </summary>
    private static async Task<List<T>> QueryAsync<T>(SqliteTransaction transaction, string sql, Func<SqliteDataReader, T> read, params object?[] values)
    {
        await using var command = CreateCommand(transaction, sql, values);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        var rows = new List<T>();
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            rows.Add(read(reader));
        }

        return rows;
    }
}
