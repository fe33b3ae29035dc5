/*
 * Holds a proforma invoice's header, parties, lines and charges, and works out its totals through
 * TaxComputation each time a total property is read, so results always match the current field
 * values. TaxComputation first compares the company and customer states to pick intra-state or
 * inter-state tax and builds a context that rounds to two decimals. It then taxes each line as
 * CGST plus SGST, or as IGST, adds cess, and adds a line for taxable freight or insurance. Finally
 * it sums those results with all charges into an InvoiceTaxSummary. FromSnapshots is a second way
 * to build an invoice, from snapshot types.
 */
using System.Text.Json.Serialization;

namespace ProformaGenerator.Core.Models;

public sealed record ProformaInvoice(
    string InvoiceNumber,
    DateOnly InvoiceDate,
    CompanyProfile Company,
    Customer Customer,
    IReadOnlyList<InvoiceLineItem> Items,
    decimal Freight = 0m,
    decimal Insurance = 0m,
    decimal OtherCharges = 0m,
    string CurrencyCode = "INR",
    DocumentStatus Status = DocumentStatus.Draft,
    string? Notes = null,
    string? TermsAndConditions = null,
    TaxPricingMode TaxPricingMode = TaxPricingMode.Exclusive,
    decimal OverallDiscountAmount = 0m,
    bool TaxableFreight = false,
    bool TaxableInsurance = false)
{
    /// <summary>
    /// The members from DocumentNumber to Lines rename the positional values, and CompanySnapshot,
    /// CustomerSnapshot, Charges and Terms build a new object on every read.
    /// </summary>
    public string DocumentNumber => InvoiceNumber;

    public DateOnly DocumentDate => InvoiceDate;

    public DocumentCompanySnapshot CompanySnapshot => DocumentCompanySnapshot.From(Company);

    public DocumentCustomerSnapshot CustomerSnapshot => DocumentCustomerSnapshot.From(Customer);

    public DocumentCharges Charges => new(Freight, Insurance, OtherCharges);

    public DocumentTerms Terms => new(TermsAndConditions, Notes);

    public IReadOnlyList<InvoiceLineItem> Lines => Items;

    /// <summary>
    /// Subtotal, TaxTotal, GrandTotal and Taxes each rerun the whole tax computation on every
    /// access, so read TaxSummary into a local once when several figures are needed.
    /// </summary>
    public decimal Subtotal => TaxSummary.ItemsTaxableAmount;

    public decimal TaxTotal => TaxSummary.ItemsTaxAmount;

    /// <summary>
    /// Sums the line and overall discounts as stored, without the clamp to zero that the tax
    /// computation applies to negative values.
    /// </summary>
    public decimal DiscountTotal => Items.Sum(item => item.DiscountAmount) + OverallDiscountAmount;

    public decimal ChargeTotal => Charges.Total;

    public decimal GrandTotal => TaxSummary.GrandTotal;

    public InvoiceTaxSummary Taxes => TaxSummary;

    /// <summary>
    /// JsonIgnore keeps System.Text.Json from writing this property, but the same summary is still
    /// written through Taxes.
    /// </summary>
    [JsonIgnore]
    public InvoiceTaxSummary TaxSummary => TaxComputation.ComputeInvoiceTax(this);

    public static ProformaInvoice FromSnapshots(
        string documentNumber,
        DateOnly documentDate,
        DocumentCompanySnapshot company,
        DocumentCustomerSnapshot customer,
        IReadOnlyList<InvoiceLineItem> lines,
        DocumentCharges? charges = null,
        DocumentTerms? terms = null,
        string currencyCode = "INR",
        DocumentStatus status = DocumentStatus.Draft,
        TaxPricingMode taxPricingMode = TaxPricingMode.Exclusive,
        decimal overallDiscountAmount = 0m,
        bool taxableFreight = false,
        bool taxableInsurance = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentNumber);
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(lines);

        // Missing charges become zero amounts and missing terms become nulls, so the field reads
        // below need no null checks.
        charges ??= new DocumentCharges(0m, 0m, 0m);
        terms ??= new DocumentTerms(null, null);

        // The number is trimmed, and the lines are copied into a new array so later changes to the
        // caller's list do not reach the invoice.
        return new ProformaInvoice(
            documentNumber.Trim(),
            documentDate,
            company.ToCompanyProfile(),
            customer.ToCustomer(),
            lines.ToArray(),
            charges.Freight,
            charges.Insurance,
            charges.OtherCharges,
            currencyCode,
            status,
            terms.Notes,
            terms.TermsAndConditions,
            taxPricingMode,
            overallDiscountAmount,
            taxableFreight,
            taxableInsurance);
    }
}

public static class TaxComputation
{
    public static TaxJurisdictionKind ResolveJurisdiction(CompanyProfile company, Customer customer)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(customer);

        // States are compared ordinally and ignoring case, so "ka" matches "KA", and two null
        // states also count as equal. This method only ever returns IntraState or InterState.
        return string.Equals(
                company.Address.State,
                customer.BillingAddress.State,
                StringComparison.OrdinalIgnoreCase)
            ? TaxJurisdictionKind.IntraState
            : TaxJurisdictionKind.InterState;
    }

    public static InvoiceTaxContext CreateContext(ProformaInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        return new InvoiceTaxContext(
            ResolveJurisdiction(invoice.Company, invoice.Customer),
            invoice.TaxPricingMode,
            invoice.Customer.IsTaxExempt,
            invoice.TaxableFreight,
            invoice.TaxableInsurance,
            invoice.OverallDiscountAmount,
            2);
    }

    public static LineTaxResult ComputeLineTax(InvoiceLineItem line, InvoiceTaxContext context)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(context);

        // Gross and discount are rounded separately, and a negative discount is treated as zero.
        var grossAmount = Round(line.Quantity * line.Rate, context.RoundingDecimals);
        var discountAmount = Round(Math.Max(0m, line.DiscountAmount), context.RoundingDecimals);
        // A tax-exempt customer overrides the treatment of every line.
        var treatment = context.CustomerTaxExempt ? TaxTreatment.Exempt : line.TaxTreatment;
        var snapshot = line.GetRateSnapshot();

        // For exempt, zero-rated, out-of-scope or export lines, no tax is taken out even in
        // inclusive mode, so the net amount is both the taxable value and the total.
        if (treatment is TaxTreatment.Exempt or TaxTreatment.ZeroRated or TaxTreatment.OutOfScope || context.Jurisdiction == TaxJurisdictionKind.Export)
        {
            var taxableAmount = Round(Math.Max(0m, grossAmount - discountAmount), context.RoundingDecimals);
            return new LineTaxResult(
                grossAmount,
                discountAmount,
                taxableAmount,
                treatment == TaxTreatment.Taxable ? TaxTreatment.ZeroRated : treatment,
                snapshot with
                {
                    HeadlinePercent = 0m,
                    CgstPercent = 0m,
                    SgstPercent = 0m,
                    IgstPercent = 0m,
                    CessPercent = 0m
                },
                0m,
                0m,
                0m,
                0m,
                0m,
                taxableAmount);
        }

        // In inclusive mode the tax is taken out of the net amount: a net of 1180 at an 18%
        // headline rate with no cess gives 1180 × 100 / 118 = 1000. With no rate at all the net is
        // used as it stands.
        var taxableBase = context.PricingMode == TaxPricingMode.Inclusive && snapshot.HeadlinePercent + snapshot.CessPercent > 0m
            ? Round(Math.Max(0m, grossAmount - discountAmount) * 100m / (100m + snapshot.HeadlinePercent + snapshot.CessPercent), context.RoundingDecimals)
            : Round(Math.Max(0m, grossAmount - discountAmount), context.RoundingDecimals);

        var cgst = 0m;
        var sgst = 0m;
        var igst = 0m;

        switch (context.Jurisdiction)
        {
            case TaxJurisdictionKind.IntraState:
                // Explicit CGST or SGST rates win if either one is positive. Otherwise the
                // headline rate is split in half, so 18% becomes 9% + 9%, giving 90 + 90 on a base
                // of 1000.
                var cgstPercent = snapshot.CgstPercent > 0m || snapshot.SgstPercent > 0m
                    ? snapshot.CgstPercent
                    : snapshot.HeadlinePercent / 2m;
                var sgstPercent = snapshot.CgstPercent > 0m || snapshot.SgstPercent > 0m
                    ? snapshot.SgstPercent
                    : snapshot.HeadlinePercent / 2m;

                cgst = Round(taxableBase * cgstPercent / 100m, context.RoundingDecimals);
                sgst = Round(taxableBase * sgstPercent / 100m, context.RoundingDecimals);
                break;

            case TaxJurisdictionKind.InterState:
                // IGST falls back to the full headline rate, so a base of 1000 at 18% gives 180.
                var igstPercent = snapshot.IgstPercent > 0m ? snapshot.IgstPercent : snapshot.HeadlinePercent;
                igst = Round(taxableBase * igstPercent / 100m, context.RoundingDecimals);
                break;
        }

        // Cess applies to the same taxable base under either jurisdiction.
        var cess = Round(taxableBase * snapshot.CessPercent / 100m, context.RoundingDecimals);
        var taxAmount = cgst + sgst + igst + cess;
        // An inclusive total stays equal to the net amount the customer entered, even if the
        // rounded tax parts differ from it by a cent. An exclusive total adds the tax on top.
        var totalAmount = context.PricingMode == TaxPricingMode.Inclusive
            ? Round(Math.Max(0m, grossAmount - discountAmount), context.RoundingDecimals)
            : Round(taxableBase + taxAmount, context.RoundingDecimals);

        return new LineTaxResult(
            grossAmount,
            discountAmount,
            taxableBase,
            treatment,
            snapshot,
            cgst,
            sgst,
            igst,
            cess,
            taxAmount,
            totalAmount);
    }

    public static InvoiceTaxSummary ComputeInvoiceTax(ProformaInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        var context = CreateContext(invoice);
        var lines = invoice.Items
            .Select(item => ComputeLineTax(item, context))
            .ToArray();

        // This is summed before the charge line is appended, so taxable freight and insurance
        // never count in the taxable amount. Charges enter the grand total only through
        // chargesTotal.
        var itemsTaxableAmount = lines.Sum(line => line.TaxableAmount);

        // Taxable freight and insurance follow the rate of the principal (highest-rate) line, charged on top.
        var taxableCharges = (invoice.TaxableFreight ? invoice.Freight : 0m) + (invoice.TaxableInsurance ? invoice.Insurance : 0m);
        // With no items, principal is null and the charges stay untaxed.
        var principal = invoice.Items.MaxBy(item => item.GstPercent);
        if (principal is not null && taxableCharges > 0m)
        {
            var chargeLine = principal with { Quantity = 1m, Rate = taxableCharges, DiscountAmount = 0m };
            // The charge line copies the principal line's tax settings and is always taxed
            // exclusively, so its tax is added on top of the charge.
            lines = [.. lines, ComputeLineTax(chargeLine, context with { PricingMode = TaxPricingMode.Exclusive })];
        }

        var cgst = lines.Sum(line => line.CgstAmount);
        var sgst = lines.Sum(line => line.SgstAmount);
        var igst = lines.Sum(line => line.IgstAmount);
        var cess = lines.Sum(line => line.CessAmount);
        var itemsTaxAmount = lines.Sum(line => line.TaxAmount);
        var chargesTotal = invoice.Freight + invoice.Insurance + invoice.OtherCharges;
        // Example: taxable 1000, tax 180 plus 18 on freight of 100, other charges 0, overall
        // discount 50 gives 1000 + 198 + 100 − 50 = 1248.
        var grandTotal = itemsTaxableAmount + itemsTaxAmount + chargesTotal - Math.Max(0m, invoice.OverallDiscountAmount);

        return new InvoiceTaxSummary(
            itemsTaxableAmount,
            cgst,
            sgst,
            igst,
            cess,
            itemsTaxAmount,
            invoice.OverallDiscountAmount,
            invoice.Freight,
            invoice.Insurance,
            invoice.OtherCharges,
            Round(grandTotal, context.RoundingDecimals));
    }

    /// <summary>
    /// AwayFromZero rounds 2.345 to 2.35, where the default banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value, int decimals)
        => Math.Round(value, decimals, MidpointRounding.AwayFromZero);
}
