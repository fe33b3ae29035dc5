/*
 * Validates arguments and forwards product saves, deletions and usage checks to the repository,
 * holding no state besides that reference. A null product, or an item code that is null, empty or
 * whitespace, throws before the repository is reached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Saves or removes products via <see cref="IProformaRepository"/>.
/// </summary>
public sealed class ProductService : IProductService
{
    private readonly IProformaRepository _repository;

    public ProductService(IProformaRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public Task SaveAsync(Product product, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(product);
        return _repository.SaveProductAsync(product, cancellationToken);
    }

    /// <summary>
    /// No usage check runs here; a caller that must keep products referenced by invoices calls
    /// IsUsedInInvoicesAsync before deleting.
    /// </summary>
    public Task DeleteAsync(string itemCode, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemCode);
        return _repository.DeleteProductAsync(itemCode, cancellationToken);
    }

    public Task<bool> IsUsedInInvoicesAsync(string itemCode, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemCode);
        return _repository.ProductUsedInInvoicesAsync(itemCode, cancellationToken);
    }
}
