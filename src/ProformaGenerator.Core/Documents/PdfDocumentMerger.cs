/*
 * Appends every page of a PDF file on disk after the pages of an in-memory PDF and returns the
 * merged bytes. A blank or nonexistent attachment path returns the original array unchanged.
 */
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace ProformaGenerator.Core.Documents;

/// <summary>Combines generated Proforma PDF with an uploaded PDF attachment.</summary>
internal static class PdfDocumentMerger
{
    public static byte[] AppendDocument(byte[] primaryPdf, string attachmentPath)
    {
        ArgumentNullException.ThrowIfNull(primaryPdf);

        // A missing attachment is not an error; the primary PDF is passed through as is.
        if (string.IsNullOrWhiteSpace(attachmentPath) || !File.Exists(attachmentPath))
        {
            return primaryPdf;
        }

        using var output = new MemoryStream();
        using var primaryStream = new MemoryStream(primaryPdf);
        using PdfDocument primary = PdfReader.Open(primaryStream, PdfDocumentOpenMode.Import);
        using PdfDocument attachment = PdfReader.Open(attachmentPath, PdfDocumentOpenMode.Import);
        using var merged = new PdfDocument();

        CopyPages(primary, merged);
        CopyPages(attachment, merged);
        // Leaving the stream open lets ToArray read it after saving.
        merged.Save(output, closeStream: false);
        return output.ToArray();
    }

    private static void CopyPages(PdfDocument source, PdfDocument destination)
    {
        for (var index = 0; index < source.PageCount; index++)
        {
            // Pages are imported in source order, so the attachment follows the primary document.
            destination.AddPage(source.Pages[index], AnnotationCopyingType.ShallowCopy);
        }
    }
}
