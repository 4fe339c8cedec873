/*
 * Answers a backup status query for callers with settings:manage. It merges the stored record of
 * the last backup run with a live count of backup files into one DTO.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Backup;

public sealed record GetBackupStatusQuery : IRequest<BackupStatusDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class GetBackupStatusQueryHandler : IRequestHandler<GetBackupStatusQuery, BackupStatusDto>
{
    private readonly BackupStatusStore _status;
    private readonly IBackupService _backups;

    public GetBackupStatusQueryHandler(BackupStatusStore status, IBackupService backups) =>
        (_status, _backups) = (status, backups);

    public Task<BackupStatusDto> Handle(GetBackupStatusQuery request, CancellationToken ct)
    {
        var s = _status.Read();
        // The count is taken from the backup service when the query runs, not from the stored
        // record, so it reflects the files present now.
        int count = _backups.ListBackups().Count;
        return Task.FromResult(new BackupStatusDto(
            s.LastSuccessAt, s.LastSuccessFile, s.LastAttemptAt,
            s.LastErrorCode, s.LastErrorMessage, s.LastExportAt, count));
    }
}
