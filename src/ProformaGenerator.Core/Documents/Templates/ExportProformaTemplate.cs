/*
 * A themed proforma document fixed to the Export theme, whatever template option the request
 * carries.
 */
using ProformaGenerator.Core.Documents.Composition;

namespace ProformaGenerator.Core.Documents.Templates;

public sealed class ExportProformaTemplate : ThemedProformaTemplate
{
    public ExportProformaTemplate(ProformaPrintRequest request)
        : base(request, TemplateThemes.Export)
    {
    }
}
