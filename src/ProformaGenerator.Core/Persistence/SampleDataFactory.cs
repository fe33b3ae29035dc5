/*
 * Builds a fixed, in-memory sample dataset: one company profile, two customers, three products,
 * three proforma invoices and two reusable document templates, all returned together as a single
 * DashboardSnapshot. Invoices and templates build their line items from the product records, and
 * every invoice refers to the same company instance and to one of the two customer instances. Each
 * call constructs new objects, and no state is kept between calls apart from the static
 * identifiers. Hard-coded identifiers, dates and timestamps make the output identical on every
 * run.
 */
namespace ProformaGenerator.Core.Persistence;

using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Services;

internal static class SampleDataFactory
{
    /// <summary>
    /// Fixed GUIDs keep the seed deterministic, so any lookup by these ids matches across runs. The
    /// address ids are exposed only through the getters at the end of the class.
    /// </summary>
    private static readonly Guid CompanyAddressId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid AcmeBillingAddressId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    private static readonly Guid AtlasBillingAddressId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid AtlasShippingAddressId = Guid.Parse("44444444-4444-4444-4444-444444444444");
    /// <summary>
    /// The customer ids are passed positionally as the first argument of each Customer below.
    /// </summary>
    private static readonly Guid AcmeCustomerId = Guid.Parse("55555555-5555-5555-5555-555555555555");
    private static readonly Guid AtlasCustomerId = Guid.Parse("66666666-6666-6666-6666-666666666666");

    /// <summary>
    /// Nothing is cached: repeated calls return equal but distinct object graphs.
    /// </summary>
    public static DashboardSnapshot CreateDashboardSnapshot()
    {
        var company = new CompanyProfile(
            Name: "Proforma Generator",
            Address: new Address("24 Industrial Estate Road", "Phase 2", "Pune", "Maharashtra", "411001", "India"),
            GstNumber: "27AAECP1234F1Z5",
            PanNumber: "AAECP1234F",
            PhoneNumber: "+91 98765 43210",
            Email: "accounts@proformatest.local",
            Website: "proformatest.local",
            BankName: "HDFC Bank",
            AccountName: "Proforma Generator Pvt Ltd",
            AccountNumber: "000123456789",
            IfscCode: "HDFC0001234",
            LogoPath: null,
            SignaturePath: null,
            TermsAndConditions: "1. This is a proforma invoice and not a tax invoice.\n2. Prices are valid until the date mentioned above unless otherwise stated.\n3. Payment terms are as mutually agreed between buyer and seller.\n4. Goods once sold will not be taken back unless agreed in writing.\n5. Subject to local jurisdiction.",
            QrCodePath: null);

        // Acme passes null in the fourth positional slot, where Atlas supplies a second, warehouse
        // address.
        var acme = new Customer(
            AcmeCustomerId,
            "Acme Industrial Systems",
            new Address("98 Market Road", null, "Mumbai", "Maharashtra", "400001", "India"),
            null,
            GstNumber: "27AAECA9876F1Z9",
            PanNumber: null,
            PhoneNumber: "+91 90000 12345",
            Email: "procurement@acme.local");

        var atlas = new Customer(
            AtlasCustomerId,
            "Atlas Automation",
            new Address("410 Tech Park", "Building B", "Bengaluru", "Karnataka", "560001", "India"),
            new Address("77 Warehouse Lane", null, "Bengaluru", "Karnataka", "560048", "India"),
            GstNumber: "29AABCA1234L1Z7",
            PanNumber: null,
            PhoneNumber: "+91 98888 44556",
            Email: "buying@atlas.local");

        // All three products use CGST 9 + SGST 9 = IGST 18. Either tax route therefore yields the
        // same 18% total on a line.
        var sensor = new Product(
            ItemCode: "PRD-1001",
            Name: "Industrial Sensor",
            Description: "Temperature monitoring sensor",
            HsnCode: "9032",
            Unit: "Nos",
            Rate: 12500m,
            CgstPercent: 9m,
            SgstPercent: 9m,
            IgstPercent: 18m,
            Category: "Hardware");

        var mount = new Product(
            ItemCode: "PRD-2004",
            Name: "Mounting Kit",
            Description: "Wall mount accessory",
            HsnCode: "8302",
            Unit: "Nos",
            Rate: 900m,
            CgstPercent: 9m,
            SgstPercent: 9m,
            IgstPercent: 18m,
            Category: "Accessory");

        var service = new Product(
            ItemCode: "PRD-3008",
            Name: "Calibration Service",
            Description: "Annual support package",
            HsnCode: "9987",
            Unit: "Job",
            Rate: 4500m,
            CgstPercent: 9m,
            SgstPercent: 9m,
            IgstPercent: 18m,
            Category: "Service");

        // Invoice numbers come from the generator using each invoice's own date, sequence numbers
        // 1 to 3 in date order, and the "PI" prefix. After the line items, the trailing decimals
        // fill successive positional parameters: 350 in the first slot for invoice 1; 0 then 125
        // for invoice 2; 0, 0 then 250 for invoice 3. Together the three invoices cover a
        // different extra amount each, plus draft (default), Issued and Accepted statuses. At the
        // product rates, invoice 1's lines are 4 × 12,500 + 2 × 900 = 51,800. Invoice 3 gives the
        // sensor a 500 discount, so 12,500 becomes 12,000 at the rate level.
        var invoices = new[]
        {
            new ProformaInvoice(
                InvoiceNumberGenerator.Generate(new DateOnly(2026, 7, 3), 1, "PI"),
                new DateOnly(2026, 7, 3),
                company,
                acme,
                new[]
                {
                    InvoiceLineItem.FromProduct(sensor, quantity: 4),
                    InvoiceLineItem.FromProduct(mount, quantity: 2)
                },
                350m,
                Notes: "Sample export invoice"),
            new ProformaInvoice(
                InvoiceNumberGenerator.Generate(new DateOnly(2026, 7, 8), 2, "PI"),
                new DateOnly(2026, 7, 8),
                company,
                atlas,
                new[]
                {
                    InvoiceLineItem.FromProduct(service, quantity: 1)
                },
                0m,
                125m,
                Status: DocumentStatus.Issued),
            new ProformaInvoice(
                InvoiceNumberGenerator.Generate(new DateOnly(2026, 7, 11), 3, "PI"),
                new DateOnly(2026, 7, 11),
                company,
                acme,
                new[]
                {
                    InvoiceLineItem.FromProduct(sensor, quantity: 1, discountAmount: 500m),
                    InvoiceLineItem.FromProduct(service, quantity: 1)
                },
                0m,
                0m,
                250m,
                Status: DocumentStatus.Accepted)
        };

        // One UTC instant is used for both created and updated times. Each template therefore
        // reads as never edited, and its timestamps do not depend on the machine clock.
        var templateSeedTimestamp = new DateTimeOffset(2026, 7, 1, 10, 0, 0, TimeSpan.Zero);
        // The template GUIDs follow the same repeated-digit pattern as the ids above, so they stay
        // stable across runs too. Only the first template sets OtherCharges (200); the second
        // relies on the record's default.
        var templates = new[]
        {
            new DocumentTemplate(
                Guid.Parse("77777777-7777-7777-7777-777777777777"),
                "Sensor Starter Package",
                new[]
                {
                    InvoiceLineItem.FromProduct(sensor, quantity: 2),
                    InvoiceLineItem.FromProduct(mount, quantity: 2)
                },
                "Industrial sensor + mounting kit",
                OtherCharges: 200m,
                CreatedAtUtc: templateSeedTimestamp,
                UpdatedAtUtc: templateSeedTimestamp),
            new DocumentTemplate(
                Guid.Parse("88888888-8888-8888-8888-888888888888"),
                "Annual Calibration AMC",
                new[]
                {
                    InvoiceLineItem.FromProduct(service, quantity: 1)
                },
                "Yearly calibration service package",
                CreatedAtUtc: templateSeedTimestamp,
                UpdatedAtUtc: templateSeedTimestamp)
        };

        // Customers and products are listed in declaration order, which is the order a consumer
        // iterating the snapshot will see.
        return new DashboardSnapshot(
            Company: company,
            Customers: new[] { acme, atlas },
            Products: new[] { sensor, mount, service },
            Invoices: invoices,
            DocumentTemplates: templates);
    }

    /// <summary>
    /// Each getter returns its static id unchanged, so callers get the same value on every call.
    /// </summary>
    public static Guid GetCompanyAddressId() => CompanyAddressId;

    public static Guid GetAcmeBillingAddressId() => AcmeBillingAddressId;

    public static Guid GetAtlasBillingAddressId() => AtlasBillingAddressId;

    public static Guid GetAtlasShippingAddressId() => AtlasShippingAddressId;
}
