/*
 * Implements ITaxCalculator by passing each of its four operations unchanged to the static
 * TaxComputation rules, giving callers an injectable, stateless instance over that shared logic.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Domain-facing tax engine that delegates to the <see cref="TaxComputation"/> rules.
/// </summary>
public sealed class TaxCalculator : ITaxCalculator
{
    public TaxJurisdictionKind ResolveJurisdiction(CompanyProfile company, Customer customer)
        => TaxComputation.ResolveJurisdiction(company, customer);

    /// <summary>
    /// Builds the per-invoice context that ComputeLineTax takes as its second argument.
    /// </summary>
    public InvoiceTaxContext CreateContext(ProformaInvoice invoice)
        => TaxComputation.CreateContext(invoice);

    public LineTaxResult ComputeLineTax(InvoiceLineItem line, InvoiceTaxContext context)
        => TaxComputation.ComputeLineTax(line, context);

    public InvoiceTaxSummary ComputeInvoiceTax(ProformaInvoice invoice)
        => TaxComputation.ComputeInvoiceTax(invoice);
}
