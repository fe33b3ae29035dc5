/*
 * Maps a proforma invoice's header, plus a frozen copy of its customer and company details, to and
 * from SQLite rows. BindHeader fills the $-named parameters that InsertValuesSql references, which
 * follow the column order of InsertColumnSql. ConflictUpdateSql copies every inserted column
 * except invoice_number onto an existing row. ReadParties and HasSnapshot read a row selected with
 * SelectHeaderSql by fixed ordinal, so the column order in that string and the numbers in those
 * methods must change together. The private helpers store decimals as invariant text, turn null
 * strings into NULL, and throw when a required snapshot field is absent or blank.
 */
using ProformaGenerator.Core.Models;
using Microsoft.Data.Sqlite;

namespace ProformaGenerator.Core.Persistence;

/// <summary>
/// Holds only constants and static helpers and keeps no state between calls.
/// </summary>
internal static class InvoiceDocumentSnapshotMapper
{
    /// <summary>
    /// Fifty columns, matched one-to-one by position with InsertValuesSql. Adding a column means
    /// adding it at the same place in both strings, in ConflictUpdateSql and SelectHeaderSql, and
    /// binding it in BindHeader.
    /// </summary>
    public const string InsertColumnSql = @"invoice_number, invoice_date, company_id, customer_id, freight,
insurance, other_charges, currency_code, status, notes, terms_and_conditions,
snap_customer_name, snap_customer_gst, snap_customer_pan, snap_customer_phone, snap_customer_email, snap_customer_tax_exempt,
snap_bill_line1, snap_bill_line2, snap_bill_city, snap_bill_state, snap_bill_postal, snap_bill_country,
snap_ship_line1, snap_ship_line2, snap_ship_city, snap_ship_state, snap_ship_postal, snap_ship_country,
snap_company_name,
snap_co_line1, snap_co_line2, snap_co_city, snap_co_state, snap_co_postal, snap_co_country,
snap_company_gst, snap_company_pan, snap_company_phone, snap_company_email, snap_company_website,
snap_bank_name, snap_account_name, snap_account_number, snap_ifsc,
snap_logo_path, snap_qr_path, snap_signature_path, snap_terms_document_path, snap_company_terms";

    /// <summary>
    /// company_id is the literal 1 rather than a parameter. BindHeader therefore binds no
    /// $company_id, and every row written through this string gets company 1.
    /// </summary>
    public const string InsertValuesSql = @"$invoice_number, $invoice_date, 1, $customer_id, $freight,
$insurance, $other_charges, $currency_code, $status, $notes, $terms_and_conditions,
$snap_customer_name, $snap_customer_gst, $snap_customer_pan, $snap_customer_phone, $snap_customer_email, $snap_customer_tax_exempt,
$snap_bill_line1, $snap_bill_line2, $snap_bill_city, $snap_bill_state, $snap_bill_postal, $snap_bill_country,
$snap_ship_line1, $snap_ship_line2, $snap_ship_city, $snap_ship_state, $snap_ship_postal, $snap_ship_country,
$snap_company_name,
$snap_co_line1, $snap_co_line2, $snap_co_city, $snap_co_state, $snap_co_postal, $snap_co_country,
$snap_company_gst, $snap_company_pan, $snap_company_phone, $snap_company_email, $snap_company_website,
$snap_bank_name, $snap_account_name, $snap_account_number, $snap_ifsc,
$snap_logo_path, $snap_qr_path, $snap_signature_path, $snap_terms_document_path, $snap_company_terms";

    /// <summary>
    /// Update list for an SQLite upsert, where excluded names the row that failed to insert.
    /// invoice_number is left out, so an existing row keeps its number while every other column,
    /// company_id included, takes the new values.
    /// </summary>
    public const string ConflictUpdateSql = @"invoice_date = excluded.invoice_date,
company_id = excluded.company_id,
customer_id = excluded.customer_id,
freight = excluded.freight,
insurance = excluded.insurance,
other_charges = excluded.other_charges,
currency_code = excluded.currency_code,
status = excluded.status,
notes = excluded.notes,
terms_and_conditions = excluded.terms_and_conditions,
snap_customer_name = excluded.snap_customer_name,
snap_customer_gst = excluded.snap_customer_gst,
snap_customer_pan = excluded.snap_customer_pan,
snap_customer_phone = excluded.snap_customer_phone,
snap_customer_email = excluded.snap_customer_email,
snap_customer_tax_exempt = excluded.snap_customer_tax_exempt,
snap_bill_line1 = excluded.snap_bill_line1,
snap_bill_line2 = excluded.snap_bill_line2,
snap_bill_city = excluded.snap_bill_city,
snap_bill_state = excluded.snap_bill_state,
snap_bill_postal = excluded.snap_bill_postal,
snap_bill_country = excluded.snap_bill_country,
snap_ship_line1 = excluded.snap_ship_line1,
snap_ship_line2 = excluded.snap_ship_line2,
snap_ship_city = excluded.snap_ship_city,
snap_ship_state = excluded.snap_ship_state,
snap_ship_postal = excluded.snap_ship_postal,
snap_ship_country = excluded.snap_ship_country,
snap_company_name = excluded.snap_company_name,
snap_co_line1 = excluded.snap_co_line1,
snap_co_line2 = excluded.snap_co_line2,
snap_co_city = excluded.snap_co_city,
snap_co_state = excluded.snap_co_state,
snap_co_postal = excluded.snap_co_postal,
snap_co_country = excluded.snap_co_country,
snap_company_gst = excluded.snap_company_gst,
snap_company_pan = excluded.snap_company_pan,
snap_company_phone = excluded.snap_company_phone,
snap_company_email = excluded.snap_company_email,
snap_company_website = excluded.snap_company_website,
snap_bank_name = excluded.snap_bank_name,
snap_account_name = excluded.snap_account_name,
snap_account_number = excluded.snap_account_number,
snap_ifsc = excluded.snap_ifsc,
snap_logo_path = excluded.snap_logo_path,
snap_qr_path = excluded.snap_qr_path,
snap_signature_path = excluded.snap_signature_path,
snap_terms_document_path = excluded.snap_terms_document_path,
snap_company_terms = excluded.snap_company_terms";

    /// <summary>
    /// Read order that ReadParties and HasSnapshot depend on: 0-9 invoice fields, 10-15 customer,
    /// 16-21 billing, 22-27 shipping, 28 company name, 29-34 company address, 35-43 company contact
    /// and bank, 44-46 branding, 47 terms document path, 48 company terms. company_id is not
    /// selected, so from customer_id on each ordinal is one below its position in InsertColumnSql.
    /// </summary>
    public const string SelectHeaderSql = @"invoice_number,
invoice_date,
customer_id,
freight,
insurance,
other_charges,
currency_code,
status,
notes,
terms_and_conditions,
snap_customer_name, snap_customer_gst, snap_customer_pan, snap_customer_phone, snap_customer_email, snap_customer_tax_exempt,
snap_bill_line1, snap_bill_line2, snap_bill_city, snap_bill_state, snap_bill_postal, snap_bill_country,
snap_ship_line1, snap_ship_line2, snap_ship_city, snap_ship_state, snap_ship_postal, snap_ship_country,
snap_company_name,
snap_co_line1, snap_co_line2, snap_co_city, snap_co_state, snap_co_postal, snap_co_country,
snap_company_gst, snap_company_pan, snap_company_phone, snap_company_email, snap_company_website,
snap_bank_name, snap_account_name, snap_account_number, snap_ifsc,
snap_logo_path, snap_qr_path, snap_signature_path, snap_terms_document_path, snap_company_terms";

    /// <summary>
    /// The thirty-nine snap_ columns with their SQLite types, in the same order as the SQL strings
    /// above. Only the tax-exempt flag is NOT NULL DEFAULT 0, so a row that never set it reads back
    /// 0, which ReadParties turns into false.
    /// </summary>
    public static readonly string[] SnapshotColumnDefinitions =
    [
        "snap_customer_name TEXT",
        "snap_customer_gst TEXT",
        "snap_customer_pan TEXT",
        "snap_customer_phone TEXT",
        "snap_customer_email TEXT",
        "snap_customer_tax_exempt INTEGER NOT NULL DEFAULT 0",
        "snap_bill_line1 TEXT",
        "snap_bill_line2 TEXT",
        "snap_bill_city TEXT",
        "snap_bill_state TEXT",
        "snap_bill_postal TEXT",
        "snap_bill_country TEXT",
        "snap_ship_line1 TEXT",
        "snap_ship_line2 TEXT",
        "snap_ship_city TEXT",
        "snap_ship_state TEXT",
        "snap_ship_postal TEXT",
        "snap_ship_country TEXT",
        "snap_company_name TEXT",
        "snap_co_line1 TEXT",
        "snap_co_line2 TEXT",
        "snap_co_city TEXT",
        "snap_co_state TEXT",
        "snap_co_postal TEXT",
        "snap_co_country TEXT",
        "snap_company_gst TEXT",
        "snap_company_pan TEXT",
        "snap_company_phone TEXT",
        "snap_company_email TEXT",
        "snap_company_website TEXT",
        "snap_bank_name TEXT",
        "snap_account_name TEXT",
        "snap_account_number TEXT",
        "snap_ifsc TEXT",
        "snap_logo_path TEXT",
        "snap_qr_path TEXT",
        "snap_signature_path TEXT",
        "snap_terms_document_path TEXT",
        "snap_company_terms TEXT"
    ];

    /// <summary>
    /// Adds one parameter for each $ name in InsertValuesSql except company_id. It appends to
    /// command.Parameters without clearing it, so two calls on one command add every name twice.
    /// The date goes in as invariant yyyy-MM-dd text, and each charge as invariant decimal text;
    /// for example, 1250.50m becomes "1250.50" in any culture.
    /// </summary>
    public static void BindHeader(SqliteCommand command, ProformaInvoice invoice)
    {
        var customer = invoice.CustomerSnapshot;
        var billing = customer.BillingAddress;
        var shipping = customer.ShippingAddress;
        var company = invoice.CompanySnapshot;
        var companyAddress = company.CompanyAddress;
        var branding = company.Branding;

        AddText(command, "$invoice_number", invoice.InvoiceNumber);
        AddText(command, "$invoice_date", invoice.InvoiceDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The customer id is stored as its string form; ReadParties does not read it back but
        // takes the id as a Guid argument.
        AddText(command, "$customer_id", customer.CustomerId.ToString());
        AddDecimal(command, "$freight", invoice.Charges.Freight);
        AddDecimal(command, "$insurance", invoice.Charges.Insurance);
        AddDecimal(command, "$other_charges", invoice.Charges.OtherCharges);
        AddText(command, "$currency_code", invoice.CurrencyCode);
        AddText(command, "$status", DocumentStatusParser.ToStorageString(invoice.Status));
        AddNullableText(command, "$notes", invoice.Terms.Notes);
        AddNullableText(command, "$terms_and_conditions", invoice.Terms.TermsAndConditions);
        AddText(command, "$snap_customer_name", customer.Name);
        AddNullableText(command, "$snap_customer_gst", customer.GstNumber);
        AddNullableText(command, "$snap_customer_pan", customer.PanNumber);
        AddNullableText(command, "$snap_customer_phone", customer.PhoneNumber);
        AddNullableText(command, "$snap_customer_email", customer.Email);
        // Stored as 1 for exempt and 0 otherwise, the form ReadParties turns back into a bool with
        // a non-zero test.
        AddInteger(command, "$snap_customer_tax_exempt", customer.IsTaxExempt ? 1 : 0);
        AddText(command, "$snap_bill_line1", billing.Line1);
        AddNullableText(command, "$snap_bill_line2", billing.Line2);
        AddText(command, "$snap_bill_city", billing.City);
        AddText(command, "$snap_bill_state", billing.State);
        AddText(command, "$snap_bill_postal", billing.PostalCode);
        AddText(command, "$snap_bill_country", billing.Country);
        // A null ShippingAddress makes all six ship values null through the ?. reads, so each
        // binds NULL.
        AddNullableText(command, "$snap_ship_line1", shipping?.Line1);
        AddNullableText(command, "$snap_ship_line2", shipping?.Line2);
        AddNullableText(command, "$snap_ship_city", shipping?.City);
        AddNullableText(command, "$snap_ship_state", shipping?.State);
        AddNullableText(command, "$snap_ship_postal", shipping?.PostalCode);
        AddNullableText(command, "$snap_ship_country", shipping?.Country);
        AddText(command, "$snap_company_name", company.Name);
        AddText(command, "$snap_co_line1", companyAddress.Line1);
        AddNullableText(command, "$snap_co_line2", companyAddress.Line2);
        AddText(command, "$snap_co_city", companyAddress.City);
        AddText(command, "$snap_co_state", companyAddress.State);
        AddText(command, "$snap_co_postal", companyAddress.PostalCode);
        AddText(command, "$snap_co_country", companyAddress.Country);
        AddNullableText(command, "$snap_company_gst", company.GstNumber);
        AddNullableText(command, "$snap_company_pan", company.PanNumber);
        AddNullableText(command, "$snap_company_phone", company.PhoneNumber);
        AddNullableText(command, "$snap_company_email", company.Email);
        AddNullableText(command, "$snap_company_website", company.Website);
        AddNullableText(command, "$snap_bank_name", company.BankName);
        AddNullableText(command, "$snap_account_name", company.AccountName);
        AddNullableText(command, "$snap_account_number", company.AccountNumber);
        AddNullableText(command, "$snap_ifsc", company.IfscCode);
        AddNullableText(command, "$snap_logo_path", branding.LogoPath);
        AddNullableText(command, "$snap_qr_path", branding.QrCodePath);
        AddNullableText(command, "$snap_signature_path", branding.SignaturePath);
        AddNullableText(command, "$snap_terms_document_path", company.TermsDocumentPath);
        AddNullableText(command, "$snap_company_terms", company.TermsAndConditions);
    }

    /// <summary>
    /// Rebuilds both parties from a row read with SelectHeaderSql and converts them to Customer and
    /// CompanyProfile, with the customer id supplied by the caller. A missing or blank name, or a
    /// missing required line, city, state or postal code in the billing or company address, throws
    /// InvalidOperationException. HasSnapshot checks only the two names, so it can return true for
    /// a row this method still rejects.
    /// </summary>
    public static (CompanyProfile Company, Customer Customer) ReadParties(SqliteDataReader reader, Guid customerId)
    {
        // The last argument is true only when ordinal 15 exists, is not NULL, and converts to a
        // non-zero integer: 1 gives true, while 0 or NULL gives false.
        var customer = new DocumentCustomerSnapshot(
            customerId,
            ReadRequiredString(reader, 10, "Customer"),
            ReadRequiredAddress(reader, 16),
            ReadOptionalAddress(reader, 22),
            ReadNullableString(reader, 11),
            ReadNullableString(reader, 12),
            ReadNullableString(reader, 13),
            ReadNullableString(reader, 14),
            reader.FieldCount > 15 && !reader.IsDBNull(15) && Convert.ToInt32(reader.GetValue(15), System.Globalization.CultureInfo.InvariantCulture) != 0);

        // Branding takes ordinals 44 to 46 in logo, QR code and signature order. The final two
        // arguments take ordinal 48, the company terms, before ordinal 47, the terms document
        // path.
        var company = new DocumentCompanySnapshot(
            ReadRequiredString(reader, 28, "Company"),
            ReadRequiredAddress(reader, 29),
            new CompanyBranding(ReadNullableString(reader, 44), ReadNullableString(reader, 45), ReadNullableString(reader, 46)),
            ReadNullableString(reader, 35),
            ReadNullableString(reader, 36),
            ReadNullableString(reader, 37),
            ReadNullableString(reader, 38),
            ReadNullableString(reader, 39),
            ReadNullableString(reader, 40),
            ReadNullableString(reader, 41),
            ReadNullableString(reader, 42),
            ReadNullableString(reader, 43),
            ReadNullableString(reader, 48),
            ReadNullableString(reader, 47));

        return (company.ToCompanyProfile(), customer.ToCustomer());
    }

    /// <summary>
    /// Needs a non-blank customer name at ordinal 10 and company name at ordinal 28. A SELECT with
    /// fewer columns yields false rather than an exception.
    /// </summary>
    public static bool HasSnapshot(SqliteDataReader reader)
    {
        return reader.FieldCount > 10
            && !reader.IsDBNull(10)
            && !string.IsNullOrWhiteSpace(reader.GetString(10))
            && reader.FieldCount > 28
            && !reader.IsDBNull(28)
            && !string.IsNullOrWhiteSpace(reader.GetString(28));
    }

    private static Address ReadRequiredAddress(SqliteDataReader reader, int start)
    {
        var line1 = ReadRequiredString(reader, start, "Address line 1");
        var city = ReadRequiredString(reader, start + 2, "City");
        var state = ReadRequiredString(reader, start + 3, "State");
        var postal = ReadRequiredString(reader, start + 4, "Postal code");
        var country = ReadNullableString(reader, start + 5);
        return new Address(
            line1,
            ReadNullableString(reader, start + 1),
            city,
            state,
            postal,
            string.IsNullOrWhiteSpace(country) ? "India" : country!);
    }

    private static Address? ReadOptionalAddress(SqliteDataReader reader, int start)
    {
        var line1 = ReadNullableString(reader, start);
        if (string.IsNullOrWhiteSpace(line1))
        {
            return null;
        }

        return new Address(
            line1,
            ReadNullableString(reader, start + 1),
            ReadNullableString(reader, start + 2) ?? string.Empty,
            ReadNullableString(reader, start + 3) ?? string.Empty,
            ReadNullableString(reader, start + 4) ?? string.Empty,
            ReadNullableString(reader, start + 5) ?? "India");
    }

    /// <summary>
    /// Throws the same InvalidOperationException whether the column is past FieldCount, NULL, or
    /// only whitespace, naming fieldName so the message shows which part is absent.
    /// </summary>
    private static string ReadRequiredString(SqliteDataReader reader, int ordinal, string fieldName)
    {
        if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal))
        {
            throw new InvalidOperationException($"Invoice is missing required document snapshot field '{fieldName}'.");
        }

        var value = reader.GetString(ordinal);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"Invoice is missing required document snapshot field '{fieldName}'.");
        }

        return value;
    }

    /// <summary>
    /// A column past FieldCount reads as null just like a NULL value, so a narrower SELECT yields
    /// missing optional fields instead of throwing.
    /// </summary>
    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal))
        {
            return null;
        }

        return reader.GetString(ordinal);
    }

    private static void AddText(SqliteCommand command, string name, string value)
    {
        command.Parameters.Add(new SqliteParameter(name, value) { SqliteType = SqliteType.Text });
    }

    private static void AddNullableText(SqliteCommand command, string name, string? value)
    {
        // A null string binds DBNull.Value, so the column is stored as NULL while the parameter
        // type stays TEXT.
        command.Parameters.Add(new SqliteParameter(name, value ?? (object)DBNull.Value) { SqliteType = SqliteType.Text });
    }

    private static void AddDecimal(SqliteCommand command, string name, decimal value)
    {
        // Sent as invariant-culture text, not a numeric type, so the stored form uses '.' and
        // keeps the scale; for example, 10.00m is stored as "10.00".
        command.Parameters.Add(new SqliteParameter(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture)) { SqliteType = SqliteType.Text });
    }

    private static void AddInteger(SqliteCommand command, string name, int value)
    {
        command.Parameters.Add(new SqliteParameter(name, value) { SqliteType = SqliteType.Integer });
    }
}
