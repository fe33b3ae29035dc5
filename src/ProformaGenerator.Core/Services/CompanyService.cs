/*
 * Validates a company profile and hands it to the repository to persist; a null profile throws
 * before the repository is reached, and a null repository is rejected when the service is built.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class CompanyService : ICompanyService
{
    private readonly IProformaRepository _repository;

    public CompanyService(IProformaRepository repository) =>
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));

    public Task SaveAsync(CompanyProfile company, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(company);
        return _repository.SaveCompanyProfileAsync(company, cancellationToken);
    }
}
