/*
 * A themed proforma document fixed to the Classic theme, whatever template option the request
 * carries.
 */
using ProformaGenerator.Core.Documents.Composition;

namespace ProformaGenerator.Core.Documents.Templates;

public sealed class ClassicProformaTemplate : ThemedProformaTemplate
{
    public ClassicProformaTemplate(ProformaPrintRequest request)
        : base(request, TemplateThemes.Classic)
    {
    }
}
