/*
 * Declares PDF generation that returns bytes or writes to a caller's stream, plus template kinds.
 */
using System.IO;

namespace ProformaGenerator.Core.Documents;

public interface IProformaPdfExporter
{
    byte[] GeneratePdf(ProformaPrintRequest request);
    void GeneratePdf(ProformaPrintRequest request, Stream output);
}

public enum ProformaTemplateKind
{
    Classic,
    Corporate,
    Modern,
    Export,
}
