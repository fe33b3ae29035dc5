/*
 * Renders a print request to PDF bytes through ThemedProformaTemplate, whose theme follows the
 * request's template option. The company's terms document is appended afterwards when the options
 * ask for it.
 */
using ProformaGenerator.Core.Documents.Composition;
using ProformaGenerator.Core.Documents.Templates;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ProformaGenerator.Core.Documents;

public sealed class ProformaPdfExporter : IProformaPdfExporter
{
    /// <summary>
    /// QuestPDF needs a license type before it generates anything; the static constructor sets it
    /// once, before any instance is used.
    /// </summary>
    static ProformaPdfExporter()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public byte[] GeneratePdf(ProformaPrintRequest request)
    {
        var pdf = CreateDocument(request).GeneratePdf();
        return MaybeAttachTermsDocument(request, pdf);
    }

    /// <summary>
    /// Writes the whole byte array at the stream's current position; flushing and disposal stay
    /// with the caller.
    /// </summary>
    public void GeneratePdf(ProformaPrintRequest request, Stream output)
    {
        var pdf = GeneratePdf(request);
        output.Write(pdf, 0, pdf.Length);
    }

    private static byte[] MaybeAttachTermsDocument(ProformaPrintRequest request, byte[] pdf)
    {
        if (!request.Options.AttachTermsDocument)
        {
            return pdf;
        }

        var termsPath = request.Invoice.Company.TermsDocumentPath;
        return PdfDocumentMerger.AppendDocument(pdf, termsPath ?? string.Empty);
    }

    private static IDocument CreateDocument(ProformaPrintRequest request) =>
        new ThemedProformaTemplate(request);
}
