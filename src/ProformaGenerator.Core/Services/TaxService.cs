/*
 * Offers tax figures through ITaxService: invoice and line tax go through an injectable
 * ITaxCalculator, while the GST breakup for a print request comes from the static
 * GstBreakupCalculator and does not use that calculator.
 */
using System;
using System.Collections.Generic;
using ProformaGenerator.Core.Documents;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Exposes shared GST math through <see cref="ITaxService"/> for previews and print requests.
/// </summary>
public sealed class TaxService : ITaxService
{
    public TaxService(ITaxCalculator? calculator = null)
    {
        // Leaving out the calculator, as Create does, falls back to TaxCalculator, so the property
        // is never null.
        Calculator = calculator ?? new TaxCalculator();
    }

    public ITaxCalculator Calculator { get; }

    public IReadOnlyList<GstBreakupRow> BuildGstBreakup(ProformaPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GstBreakupCalculator.Build(request);
    }

    public InvoiceTaxSummary ComputeInvoiceTax(ProformaInvoice invoice) => Calculator.ComputeInvoiceTax(invoice);

    public LineTaxResult ComputeLineTax(InvoiceLineItem line, InvoiceTaxContext context) =>
        Calculator.ComputeLineTax(line, context);
}
