/*
 * Declares tax computation at three scopes: one invoice line within an invoice tax context, a
 * whole proforma invoice, and GST breakup rows for a print request.
 */
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface ITaxService
{
    ITaxCalculator Calculator { get; }
    LineTaxResult ComputeLineTax(InvoiceLineItem line, InvoiceTaxContext context);
    InvoiceTaxSummary ComputeInvoiceTax(ProformaInvoice invoice);
    IReadOnlyList<GstBreakupRow> BuildGstBreakup(ProformaPrintRequest request);
}
