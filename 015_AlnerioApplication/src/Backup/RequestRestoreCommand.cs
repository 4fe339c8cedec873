/*
 * Stages a database restore from a named backup file and then asks the server to restart; the file
 * swap itself is not done here. The handler finds the backup directory and resolves the requested
 * name inside it. It rejects missing or unverified files with validation errors, then writes the
 * restore marker and calls the restarter. The marker has to be written before the restart request
 * so that the next start finds it.
 */
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Mediation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Backup;

public sealed record RequestRestoreCommand(string FileName)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class RequestRestoreCommandHandler : IRequestHandler<RequestRestoreCommand, Unit>
{
    private readonly IConfiguration _config;
    private readonly RestoreMarker _marker;
    private readonly IServerRestarter _restarter;
    private readonly IBackupVerifier _verifier;
    private readonly ILogger<RequestRestoreCommandHandler> _logger;

    public RequestRestoreCommandHandler(
        IConfiguration config, RestoreMarker marker, IServerRestarter restarter, IBackupVerifier verifier,
        ILogger<RequestRestoreCommandHandler> logger)
        => (_config, _marker, _restarter, _verifier, _logger) = (config, marker, restarter, verifier, logger);

    public Task<Unit> Handle(RequestRestoreCommand request, CancellationToken ct)
    {
        // Backup:Directory is used when set. Otherwise "backups" sits beside the database file, so
        // a DbPath of ./data/pos.db gives a data/backups folder under the full path.
        var backupDir = _config["Backup:Directory"]
            ?? Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(_config["DbPath"] ?? "./data/pos.db")) ?? ".",
                "backups");
        // A null from ResolveInside is reported as BACKUP_NOT_FOUND, the same as a file that does
        // not exist.
        var backupPath = BackupFiles.ResolveInside(backupDir, request.FileName);
        if (backupPath is null || !File.Exists(backupPath))
            throw new ValidationException("BACKUP_NOT_FOUND", "No such backup: " + request.FileName);
        // A failed check stops the restore before any marker is written. With NoOpBackupVerifier
        // every request stops here as BACKUP_CORRUPT.
        if (!_verifier.Verify(backupPath))
            throw new ValidationException("BACKUP_CORRUPT", "That backup is corrupt and cannot be restored: " + request.FileName);

        _marker.Write(backupPath);
        _logger.LogWarning("Restore staged from {Backup}; requesting restart.", backupPath);
        _restarter.RequestRestart();
        return Task.FromResult(Unit.Value);
    }
}

public interface IServerRestarter { void RequestRestart(); }

/// <summary>
/// RequestRestart does nothing here, so a staged marker waits until the process is next started.
/// </summary>
public sealed class NoOpServerRestarter : IServerRestarter { public void RequestRestart() { } }
