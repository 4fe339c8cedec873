using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Backup;

/// <summary>Back up the running database now (manual mirror of the nightly job), and verify it.</summary>
public sealed record BackupNowCommand : IRequest<BackupInfo>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The permission is enforced by the pipeline behaviour through this interface, not by the
    /// handler.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class BackupNowCommandHandler : IRequestHandler<BackupNowCommand, BackupInfo>
{
    private readonly IBackupService _backups;

    /// <summary>
    /// Running the backup, verifying it and recording its status are all left to the service.
    /// </summary>
    public BackupNowCommandHandler(IBackupService backups) => _backups = backups;

    public Task<BackupInfo> Handle(BackupNowCommand request, CancellationToken ct) =>
        _backups.BackupNowAsync(ct);
}
