/*
 * Carries the last backup run's outcome and the number of backup files present.
 */
namespace Alnerio.Application.Backup;

public sealed record BackupStatusDto(
    DateTime? LastSuccessAt, string? LastSuccessFile,
    DateTime? LastAttemptAt, string? LastErrorCode, string? LastErrorMessage,
    DateTime? LastExportAt, int BackupCount);
