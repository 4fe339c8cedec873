using Alnerio.Application.Common.Services;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Backup;

public sealed record RestoreOutcome(bool Restored, string? SafetySnapshotPath, string? Error);

// - marker present  → perform the swap, clear the marker, return the outcome.
// - marker absent   → null (normal boot).
// The marker is always cleared once attempted, so a failed restore can never
// loop on the next boot.
public static class RestoreOnBoot
{
    public static RestoreOutcome? Run(RestoreMarker marker, string dbPath, string backupDir,
        DateTime nowUtc, ILogger log)
    {
        // The finally block below only runs once the try is entered, so a missing marker is never
        // cleared or touched.
        if (!marker.IsPresent) return null;
        try
        {
            var raw = marker.Read();
            // The marker content is checked again at boot because the file may have been edited
            // after staging. A target that does not resolve is refused without changing the
            // database.
            var target = BackupFiles.ResolveMarkerTarget(backupDir, raw);
            if (target is null)
            {
                log.LogError(
                    "Restore-on-boot REFUSED: the staged restore does not name a pos-YYYYMMDD.db inside {BackupDir}; continuing with the current DB",
                    backupDir);
                // Returns null just like a normal boot, so the caller cannot tell a refused
                // restore from having no marker.
                return null;
            }
            var outcome = RestoreSwap.Perform(dbPath, target, backupDir, nowUtc);
            if (outcome.Restored)
                log.LogWarning("Restore-on-boot: replaced DB from {Backup}; safety snapshot at {Snap}",
                    target, outcome.SafetySnapshotPath);
            else
                log.LogError("Restore-on-boot FAILED ({Error}); continuing with current DB", outcome.Error);
            return outcome;
        }
        finally
        {
            // The marker is cleared on success, failure, refusal and exception alike.
            marker.Clear();
        }
    }
}
