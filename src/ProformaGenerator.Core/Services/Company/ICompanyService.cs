/*
 * Declares a single async save for the company profile.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface ICompanyService
{
    Task SaveAsync(CompanyProfile company, CancellationToken cancellationToken = default);
}
