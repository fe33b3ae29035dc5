/*
 * Lists the four selectable proforma templates. Each entry is an immutable ProformaTemplateOption
 * pairing a template kind with a display name and a description.
 */
namespace ProformaGenerator.Core.Documents;

public static class ProformaTemplateCatalog
{
    public static IReadOnlyList<ProformaTemplateOption> All { get; } =
    [
        new(ProformaTemplateKind.Classic, "Classic", "Full grid layout matching the standard proforma reference."),
        new(ProformaTemplateKind.Corporate, "Corporate", "Formal navy styling for registered companies."),
        new(ProformaTemplateKind.Modern, "Modern", "Clean minimal layout with accent highlights."),
        new(ProformaTemplateKind.Export, "Export", "International layout with exporter, consignee, and remittance blocks."),
    ];
}

public sealed record ProformaTemplateOption(
    ProformaTemplateKind Kind,
    string DisplayName,
    string Description);
