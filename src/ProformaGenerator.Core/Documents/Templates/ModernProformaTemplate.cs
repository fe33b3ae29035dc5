/*
 * A themed proforma document fixed to the Modern theme, whatever template option the request
 * carries.
 */
using ProformaGenerator.Core.Documents.Composition;

namespace ProformaGenerator.Core.Documents.Templates;

public sealed class ModernProformaTemplate : ThemedProformaTemplate
{
    public ModernProformaTemplate(ProformaPrintRequest request)
        : base(request, TemplateThemes.Modern)
    {
    }
}
