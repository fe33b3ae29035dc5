/*
 * A QuestPDF document that renders a proforma invoice from a model and a theme. It supplies PDF
 * metadata built from both and hands all page content to InvoiceDocumentComposer.
 */
using ProformaGenerator.Core.Documents.Composition;
using QuestPDF.Infrastructure;

namespace ProformaGenerator.Core.Documents.Templates;

public class ThemedProformaTemplate : IDocument
{
    private readonly InvoiceDocumentModel _model;
    private readonly TemplateTheme _theme;

    public ThemedProformaTemplate(
        ProformaPrintRequest request,
        TemplateTheme? theme = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An explicit theme overrides the one picked by the template option; the model is built
        // once here and reused by each Compose call.
        _theme = theme ?? TemplateThemes.For(request.Options.Template);
        _model = InvoiceDocumentModel.FromRequest(request);
    }

    public ThemedProformaTemplate(InvoiceDocumentModel model, TemplateTheme theme)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = $"{_theme.DisplayName} Proforma {_model.InvoiceNumber}",
        Author = _model.CompanyName,
        Subject = $"{_theme.DisplayName} Proforma Invoice"
    };

    public void Compose(IDocumentContainer container)
    {
        InvoiceDocumentComposer.Compose(_model, _theme, container);
    }
}
