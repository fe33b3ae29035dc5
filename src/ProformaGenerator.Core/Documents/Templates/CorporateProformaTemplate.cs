/*
 * A themed proforma document fixed to the Corporate theme, whatever template option the request
 * carries.
 */
using ProformaGenerator.Core.Documents.Composition;

namespace ProformaGenerator.Core.Documents.Templates;

public sealed class CorporateProformaTemplate : ThemedProformaTemplate
{
    public CorporateProformaTemplate(ProformaPrintRequest request)
        : base(request, TemplateThemes.Corporate)
    {
    }
}
