/*
 * Saves and deletes customers and checks whether a customer has invoices, all by passing calls to
 * the repository. Only saving checks its argument; the other calls pass the id straight through.
 */
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class CustomerService : ICustomerService
{
    private readonly IProformaRepository _repository;

    public CustomerService(IProformaRepository repository) =>
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));

    public Task SaveAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return _repository.SaveCustomerAsync(customer, cancellationToken);
    }

    public Task DeleteAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        _repository.DeleteCustomerAsync(customerId, cancellationToken);

    /// <summary>
    /// Lets callers test for linked invoices before deleting; DeleteAsync here forwards the id
    /// without consulting this result.
    /// </summary>
    public Task<bool> HasInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        _repository.CustomerHasInvoicesAsync(customerId, cancellationToken);
}
