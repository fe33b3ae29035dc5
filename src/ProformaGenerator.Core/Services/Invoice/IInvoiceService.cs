/*
 * Declares invoice save and delete, with invoices addressed by their string number.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface IInvoiceService
{
    Task SaveAsync(ProformaInvoice invoice, CancellationToken cancellationToken = default);

    Task DeleteAsync(string invoiceNumber, CancellationToken cancellationToken = default);
}
