/*
 * Computes each invoice line's tax with TaxComputation under one invoice-wide context. It then
 * groups the lines by trimmed HSN code plus tax treatment and sums taxable value and CGST, SGST,
 * IGST and cess amounts per group. Each group becomes one GstBreakupRow, in ascending
 * case-insensitive key order. Display rates come from the first line in each group.
 */
using ProformaGenerator.Core.Models;
using System.Linq;

namespace ProformaGenerator.Core.Documents;

public sealed record GstBreakupRow(
    string HsnCode,
    decimal TaxableValue,
    decimal CgstRate,
    decimal CgstAmount,
    decimal SgstRate,
    decimal SgstAmount,
    decimal IgstRate,
    decimal IgstAmount,
    decimal CessRate,
    decimal CessAmount,
    decimal TotalTax,
    TaxTreatment Treatment);

/// <summary>Rolls up line-item tax into statutory GST breakup buckets (by HSN code and tax treatment).</summary>
public static class GstBreakupCalculator
{
    public static IReadOnlyList<GstBreakupRow> Build(ProformaPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The context is built once and shared by every line, so a single jurisdiction decides
        // which display rates are filled in below.
        InvoiceTaxContext context = TaxComputation.CreateContext(request.Invoice);
        var lineTax = request.Invoice.Items
            .Select(item => (Item: item, Tax: TaxComputation.ComputeLineTax(item, context)))
            .ToArray();

        // The key joins HSN and treatment with "|" and ignores case, so "ab12" and "AB12" with the
        // same treatment share a bucket. Ordering by the key sorts by HSN first, then treatment
        // name.
        var buckets = lineTax
            .GroupBy(pair => $"{ResolveHsnCode(pair.Item, request)}|{pair.Tax.Treatment}", StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

        var rows = new List<GstBreakupRow>();
        foreach (var bucket in buckets)
        {
            // Percentages shown for the bucket come only from this first line's rate snapshot;
            // amounts are summed over all lines.
            var first = bucket.First();
            var taxableTotal = bucket.Sum(pair => pair.Tax.TaxableAmount);
            var cgst = bucket.Sum(pair => pair.Tax.CgstAmount);
            var sgst = bucket.Sum(pair => pair.Tax.SgstAmount);
            var igst = bucket.Sum(pair => pair.Tax.IgstAmount);
            var cess = bucket.Sum(pair => pair.Tax.CessAmount);
            TaxRateSnapshot rates = first.Tax.Rates;
            decimal displayCgst = 0m;
            decimal displaySgst = 0m;
            decimal displayIgst = 0m;
            decimal cessPercent = rates.CessPercent;

            // Non-standard treatments, and jurisdictions other than the two handled below, keep
            // display rates at zero while their amounts are still summed.
            if (first.Tax.Treatment == TaxTreatment.Standard)
            {
                switch (context.Jurisdiction)
                {
                    case TaxJurisdictionKind.IntraState:
                        // If neither split rate is set, the headline rate is halved for both
                        // halves: a headline of 18 shows 9 CGST and 9 SGST.
                        displayCgst = rates.CgstPercent > 0m || rates.SgstPercent > 0m
                            ? rates.CgstPercent
                            : rates.HeadlinePercent / 2m;
                        displaySgst = rates.CgstPercent > 0m || rates.SgstPercent > 0m
                            ? rates.SgstPercent
                            : rates.HeadlinePercent / 2m;
                        break;
                    case TaxJurisdictionKind.InterState:
                        // Falls back to the full headline rate, so a headline of 18 shows IGST 18.
                        displayIgst = rates.IgstPercent > 0m ? rates.IgstPercent : rates.HeadlinePercent;
                        break;
                }
            }

            rows.Add(new GstBreakupRow(
                ResolveHsnCode(first.Item, request),
                taxableTotal,
                displayCgst,
                cgst,
                displaySgst,
                sgst,
                displayIgst,
                igst,
                cessPercent,
                cess,
                cgst + sgst + igst + cess,
                first.Tax.Treatment));
        }

        return rows;
    }

    /// <summary>
    /// Trimming lets codes that differ only by surrounding whitespace fall into the same bucket.
    /// </summary>
    private static string ResolveHsnCode(InvoiceLineItem item, ProformaPrintRequest request) =>
        ProformaDocumentHelpers.ResolveHsnCode(request, item).Trim();
}
