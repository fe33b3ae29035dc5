/*
 * Declares template save and delete, with templates addressed by Guid rather than by name.
 */
using ProformaGenerator.Core.Models;
using System;

namespace ProformaGenerator.Core.Services;

public interface IDocumentTemplateService
{
    Task SaveAsync(DocumentTemplate template, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid templateId, CancellationToken cancellationToken = default);
}
