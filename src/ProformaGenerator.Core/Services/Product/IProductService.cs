/*
 * Declares product save, delete and a usage check, all keyed by a string item code.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface IProductService
{
    Task SaveAsync(Product product, CancellationToken cancellationToken = default);

    Task DeleteAsync(string itemCode, CancellationToken cancellationToken = default);

    Task<bool> IsUsedInInvoicesAsync(string itemCode, CancellationToken cancellationToken = default);
}
