/*
 * Forwards workspace initialization and dashboard loading to the repository, adding no logic or
 * state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Workspace operations backed by <see cref="IProformaRepository"/>.
/// </summary>
public sealed class WorkspaceService : IWorkspaceService
{
    private readonly IProformaRepository _repository;

    public WorkspaceService(IProformaRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        _repository.InitializeAsync(cancellationToken);

    /// <summary>
    /// The repository assembles the whole DashboardSnapshot, so company, customers, products,
    /// invoices and templates come back together from one call.
    /// </summary>
    public Task<DashboardSnapshot> LoadSnapshotAsync(CancellationToken cancellationToken = default) =>
        _repository.LoadDashboardSnapshotAsync(cancellationToken);
}
