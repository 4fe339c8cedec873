/*
 * Serves one named backup file for download. The handler finds the backup directory from
 * configuration, keeps the requested name inside it through BackupFiles.ResolveInside, and then
 * checks the file with the verifier. Each rejection is logged and thrown as BackupFailedException
 * with a stable code.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Backup;

/// <summary>A reference to the backup file to serve: its full path on disk and its bare file name.</summary>
public sealed record BackupFileDto(string FullPath, string FileName);

/// <summary>Fetch one backup file (by bare file name) for the host's Download endpoint.</summary>
public sealed record GetBackupFileQuery(string FileName) : IRequest<BackupFileDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class GetBackupFileQueryHandler : IRequestHandler<GetBackupFileQuery, BackupFileDto>
{
    private readonly IConfiguration _config;
    private readonly IBackupVerifier _verifier;
    private readonly ILogger<GetBackupFileQueryHandler> _logger;

    public GetBackupFileQueryHandler(IConfiguration config, IBackupVerifier verifier,
        ILogger<GetBackupFileQueryHandler> logger)
    {
        _config = config;
        _verifier = verifier;
        _logger = logger;
    }

    public Task<BackupFileDto> Handle(GetBackupFileQuery request, CancellationToken ct)
    {
        var dbPath = string.IsNullOrWhiteSpace(_config["DbPath"]) ? null : Path.GetFullPath(_config["DbPath"]!);
        // With no Backup:Directory setting, this is a backups folder beside the database file, so
        // DbPath /data/pos.db gives /data/backups.
        var backupDir = _config["Backup:Directory"]
            ?? Path.Combine(Path.GetDirectoryName(dbPath ?? ".") ?? ".", "backups");

        // Null here means the name was blank, contained a path separator, was not shaped like
        // pos-YYYYMMDD.db, or resolved outside the directory.
        var full = BackupFiles.ResolveInside(backupDir, request.FileName);
        // An existing name that is missing on disk gets the same not-found code as an unsafe name.
        if (full is null || !File.Exists(full))
        {
            _logger.LogWarning("Backup download rejected: unknown or unsafe name {Name}", request.FileName);
            throw new BackupFailedException("BACKUP_NOT_FOUND", "That backup file was not found.");
        }
        // Verification only runs once the file is known to exist inside the directory.
        if (!_verifier.Verify(full))
        {
            _logger.LogWarning("Backup download rejected: {Name} failed verification", request.FileName);
            throw new BackupFailedException("BACKUP_CORRUPT", "That backup file is corrupt and cannot be exported.");
        }
        return Task.FromResult(new BackupFileDto(full, Path.GetFileName(full)));
    }
}
