/*
 * Declares customer save, delete by Guid and a linked-invoice check, each of which can be
 * cancelled.
 */
using ProformaGenerator.Core.Models;
using System;

namespace ProformaGenerator.Core.Services;

public interface ICustomerService
{
    Task SaveAsync(Customer customer, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid customerId, CancellationToken cancellationToken = default);

    Task<bool> HasInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default);
}
