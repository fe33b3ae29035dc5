/*
 * Declares tax steps: resolve jurisdiction from a nullable company and customer, build an invoice
 * context, then compute tax per line with it or for a whole invoice.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface ITaxCalculator
{
    TaxJurisdictionKind ResolveJurisdiction(CompanyProfile? company, Customer? customer);

    InvoiceTaxContext CreateContext(ProformaInvoice invoice);

    LineTaxResult ComputeLineTax(InvoiceLineItem line, InvoiceTaxContext context);

    InvoiceTaxSummary ComputeInvoiceTax(ProformaInvoice invoice);
}
