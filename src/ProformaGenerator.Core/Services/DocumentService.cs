/*
 * Forwards proforma print requests to the injected PDF exporter. It either returns the PDF bytes
 * or writes them to a caller-supplied stream. Both overloads reject null arguments before the
 * exporter is called.
 */
using ProformaGenerator.Core.Documents;

namespace ProformaGenerator.Core.Services;

public sealed class DocumentService : IDocumentService
{
    private readonly IProformaPdfExporter _pdfExporter;

    public DocumentService(IProformaPdfExporter pdfExporter) =>
        _pdfExporter = pdfExporter ?? throw new ArgumentNullException(nameof(pdfExporter));

    public byte[] GeneratePdf(ProformaPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _pdfExporter.GeneratePdf(request);
    }

    public void GeneratePdf(ProformaPrintRequest request, Stream output)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);
        _pdfExporter.GeneratePdf(request, output);
    }
}
