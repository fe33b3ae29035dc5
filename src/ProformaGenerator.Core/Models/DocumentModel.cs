/*
 * Holds one string constant naming the proforma document kind.
 */
namespace ProformaGenerator.Core.Models;

public static class DocumentModel
{
    public const string ProformaDocumentKind = "Proforma";
}
