/*
 * Pins the GST, numbering and amount-formatting rules with hand-computed figures. A shared invoice
 * builder pairs a seller in Maharashtra with a buyer whose state, exemption and pricing mode vary.
 * The invoice has two lines, 2 × 1000 at 9/9/18% and 1 × 500 at 6/6/12%, plus freight of 100. Each
 * assertion then reads the resulting tax summary, GST breakup rows, formatted document numbers or
 * words.
 */
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Documents.Composition;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.Core.Tests;

public class CoreRulesTests
{
    private static readonly CompanyProfile Company =
        new("Seller", new Address("1 Road", "", "Pune", "Maharashtra", "411001", "India"));

    private static ProformaInvoice Invoice(string state, bool exempt = false, TaxPricingMode mode = TaxPricingMode.Exclusive)
    {
        var customer = new Customer(Guid.NewGuid(), "Buyer", new Address("2 Road", "", "City", state, "100001", "India"), IsTaxExempt: exempt);
        var sensor = new Product("P1", "Sensor", "Sensor", "9032", "Nos", 1000m, 9m, 9m, 18m);
        var service = new Product("P2", "Service", "Service", "9987", "Job", 500m, 6m, 6m, 12m);
        return new ProformaInvoice(
            "PI-2026-00001",
            new DateOnly(2026, 7, 1),
            Company,
            customer,
            [InvoiceLineItem.FromProduct(sensor, 2m), InvoiceLineItem.FromProduct(service, 1m)],
            Freight: 100m,
            TaxPricingMode: mode);
    }

    [Fact]
    public void GstRulesSplitByJurisdictionExemptionAndPricing()
    {
        // The buyer is in the seller's state, so tax splits into CGST and SGST: each gets 9% of
        // 2000 = 180 and 6% of 500 = 30, and the total is 2500 + 420 tax + 100 freight = 3020.
        var intra = Invoice("Maharashtra").TaxSummary;
        Assert.Equal((180m + 30m, 180m + 30m, 0m), (intra.ItemsCgstAmount, intra.ItemsSgstAmount, intra.ItemsIgstAmount));
        Assert.Equal(2500m + 420m + 100m, intra.GrandTotal);

        // A buyer in a different state moves the whole tax into IGST: 18% of 2000 plus 12% of 500
        // = 420.
        var inter = Invoice("Karnataka").TaxSummary;
        Assert.Equal((0m, 0m, 420m), (inter.ItemsCgstAmount, inter.ItemsSgstAmount, inter.ItemsIgstAmount));

        // An exempt buyer pays no tax, leaving 2500 + 100 freight.
        var exempt = Invoice("Karnataka", exempt: true).TaxSummary;
        Assert.Equal((0m, 2600m), (exempt.ItemsTaxAmount, exempt.GrandTotal));

        // Inclusive prices are split backwards. 2000 / 1.18 = 1694.915, which rounds to 1694.92,
        // and the expected tax is 18% of that rounded value, 305.0856 → 305.09, rather than the
        // remainder 305.08. Likewise 500 / 1.12 = 446.43, and 12% of that gives 53.57.
        var inclusive = Invoice("Karnataka", mode: TaxPricingMode.Inclusive).TaxSummary;
        Assert.Equal(1694.92m + 446.43m, inclusive.ItemsTaxableAmount);
        Assert.Equal(305.09m + 53.57m, inclusive.ItemsIgstAmount);

        // Taxable freight adds 9 to CGST and 9 to SGST on the 100, so total tax grows from 420 to
        // 438.
        var freight = (Invoice("Maharashtra") with { TaxableFreight = true }).TaxSummary;
        Assert.Equal((210m + 9m, 2500m + 438m + 100m), (freight.ItemsCgstAmount, freight.GrandTotal));

        // The inclusive 1300 carries 18% GST plus 12% cess, so 1300 / 1.30 = 1000 is taxable and
        // 300 is tax. The out-of-scope 500 is untaxed but still counts in the taxable amount,
        // giving 1000 + 300 + 500 + 100 freight = 1900.
        var cessAndOutOfScope = (Invoice("Maharashtra", mode: TaxPricingMode.Inclusive) with
        {
            Items =
            [
                new InvoiceLineItem("C1", "Cola", 1m, "Nos", 1300m, GstPercent: 18m, CessPercent: 12m),
                new InvoiceLineItem("S1", "Abroad", 1m, "Job", 500m, GstPercent: 18m, TaxTreatment: TaxTreatment.OutOfScope)
            ]
        }).TaxSummary;
        Assert.Equal((1500m, 300m, 1900m), (cessAndOutOfScope.ItemsTaxableAmount, cessAndOutOfScope.ItemsTaxAmount, cessAndOutOfScope.GrandTotal));

        // A zero-rated line totals 2 × 100 = 200 with no tax; made taxable with 12% cess, it adds
        // 18% + 12% and comes to 260.
        var zeroRated = new InvoiceLineItem("Z1", "Kit", 2m, "Nos", 100m, GstPercent: 18m, TaxTreatment: TaxTreatment.ZeroRated);
        Assert.Equal((200m, 260m), (zeroRated.LineTotal, (zeroRated with { TaxTreatment = TaxTreatment.Taxable, CessPercent = 12m }).LineTotal));
    }

    [Fact]
    public void GstBreakupHasOneRowPerHsnWithItsRates()
    {
        // The breakup has one row per HSN code, each carrying its rates beside the amounts; a Goa
        // buyer turns the second row's rate into IGST 12%.
        var request = new ProformaPrintRequest(Invoice("Maharashtra"), new Dictionary<string, Product>(), new ProformaPrintOptions());
        var rows = GstBreakupCalculator.Build(request);

        Assert.Equal(["9032", "9987"], rows.Select(row => row.HsnCode));
        Assert.Equal((2000m, 9m, 180m, 9m, 180m, 0m), (rows[0].TaxableValue, rows[0].CgstRate, rows[0].CgstAmount, rows[0].SgstRate, rows[0].SgstAmount, rows[0].IgstRate));
        Assert.Equal((500m, 6m, 30m), (rows[1].TaxableValue, rows[1].CgstRate, rows[1].CgstAmount));
        Assert.Equal(12m, GstBreakupCalculator.Build(request with { Invoice = Invoice("Goa") })[1].IgstRate);

        // With the line's HSN code removed, the code is expected to come from the catalogue
        // product with the same item code, P1.
        var noHsn = request.Invoice with { Items = [request.Invoice.Items[0] with { HsnCode = null }] };
        var catalogue = new Dictionary<string, Product> { ["P1"] = new("P1", "Sensor", "Sensor", "9032", "Nos", 1000m, 9m, 9m, 18m) };
        Assert.Equal("9032", GstBreakupCalculator.Build(new ProformaPrintRequest(noHsn, catalogue, new ProformaPrintOptions()))[0].HsnCode);
    }

    [Fact]
    public void NumbersFollowTheFinancialYear()
    {
        // The financial year runs April to March. So 31 Mar 2027 still belongs to 2026-27 with
        // period key FY:2026, while 1 Apr 2027 starts 2027-28. A calendar-year reset keys the same
        // March date by 2027.
        var profile = NumberingProfile.CreateDefaultProforma() with { Pattern = "{PREFIX}/{FYLABEL}/{SEQ}", Padding = 4 };

        Assert.Equal("PI/2026-27/0007", DocumentNumberFormatter.Format(profile, new DateOnly(2027, 3, 31), 7));
        Assert.Equal("PI/2027-28/0001", DocumentNumberFormatter.Format(profile, new DateOnly(2027, 4, 1), 1));
        Assert.Equal("FY:2026", NumberingPeriodResolver.ResolvePeriodKey(profile, new DateOnly(2027, 3, 31)));
        Assert.Equal("FY:2027", NumberingPeriodResolver.ResolvePeriodKey(profile, new DateOnly(2027, 4, 1)));
        Assert.Equal("CY:2027", NumberingPeriodResolver.ResolvePeriodKey(profile with { ResetPolicy = NumberingResetPolicy.CalendarYear }, new DateOnly(2027, 3, 31)));
        // This generator takes the year of the date and pads the sequence to five digits.
        Assert.Equal("PI-2027-00012", InvoiceNumberGenerator.Generate(new DateOnly(2027, 1, 5), 12));
    }

    [Fact]
    public void AmountsAreWrittenInWords()
    {
        // Indian grouping is expected in both words and digits: 1250805 is twelve lakh, fifty
        // thousand, eight hundred and five, written 12,50,805, with the paise following the
        // rupees.
        Assert.Equal(
            "Indian Rupees Twelve Lakh Fifty Thousand Eight Hundred and Five and Fifty Paise Only",
            AmountInWords.ToWords(1250805.50m, "INR"));
        // A lower-case currency code is printed in upper case, and its minor unit is named Cents.
        Assert.Equal("USD One Thousand and Twenty-One and Five Cents Only", AmountInWords.ToWords(1021.05m, "usd"));
        Assert.Equal("₹12,50,805.50", AmountInWords.FormatAmount(1250805.5m, "INR"));
        Assert.Equal("01 Apr 2027", AmountInWords.FormatDate(new DateOnly(2027, 4, 1)));
    }
}
