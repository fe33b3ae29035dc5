/*
 * Offers the same two overloads as the PDF exporter: return bytes, or write to a stream.
 */
using ProformaGenerator.Core.Documents;

namespace ProformaGenerator.Core.Services;

public interface IDocumentService
{
    byte[] GeneratePdf(ProformaPrintRequest request);
    void GeneratePdf(ProformaPrintRequest request, Stream output);
}
