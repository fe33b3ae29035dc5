/*
 * Saves and deletes document templates through the repository. A null repository is rejected when
 * the service is built, and a null template when saving, so the repository never receives one.
 * Deletion passes the template id on without checks.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class DocumentTemplateService : IDocumentTemplateService
{
    private readonly IProformaRepository _repository;

    public DocumentTemplateService(IProformaRepository repository) =>
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));

    public Task SaveAsync(DocumentTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        return _repository.SaveDocumentTemplateAsync(template, cancellationToken);
    }

    public Task DeleteAsync(Guid templateId, CancellationToken cancellationToken = default) =>
        _repository.DeleteDocumentTemplateAsync(templateId, cancellationToken);
}
