/*
 * Declares asynchronous workspace initialization and dashboard snapshot loading, each accepting an
 * optional cancellation token.
 */
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public interface IWorkspaceService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<DashboardSnapshot> LoadSnapshotAsync(CancellationToken cancellationToken = default);
}
