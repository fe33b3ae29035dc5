using System.Collections.Generic;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Persistence;

/// <summary>
/// Snapshot of everything the desktop shell needs to render the first screen.
/// </summary>
public sealed record DashboardSnapshot(
    CompanyProfile Company,
    IReadOnlyList<Customer> Customers,
    IReadOnlyList<Product> Products,
    IReadOnlyList<ProformaInvoice> Invoices,
    IReadOnlyList<DocumentTemplate> DocumentTemplates);
