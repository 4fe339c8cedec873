/*
 * Returns the backup service's list of backup files to callers holding settings:manage. The
 * handler adds no filtering, sorting or paging of its own.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Backup;

public sealed record ListBackupsQuery : IRequest<IReadOnlyList<BackupInfo>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class ListBackupsQueryHandler : IRequestHandler<ListBackupsQuery, IReadOnlyList<BackupInfo>>
{
    private readonly IBackupService _backups;

    public ListBackupsQueryHandler(IBackupService backups) => _backups = backups;

    public Task<IReadOnlyList<BackupInfo>> Handle(ListBackupsQuery request, CancellationToken ct) =>
        Task.FromResult(_backups.ListBackups());
}
