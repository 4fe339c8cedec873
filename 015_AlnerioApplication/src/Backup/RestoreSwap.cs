using System.Globalization;

namespace Alnerio.Application.Backup;

// Pure file swap (used by RestoreOnBoot). Takes a safety copy of the current db
// FIRST, then copies the backup to a temp file and swaps it in with File.Move.
// Any failure is reported in the outcome instead of thrown.
public static class RestoreSwap
{
    /// <summary>
    /// A missing dbPath is allowed. In that case no safety copy is made and SafetySnapshotPath
    /// comes back null.
    /// </summary>
    public static RestoreOutcome Perform(
        string dbPath, string backupPath, string backupDir, DateTime nowUtc)
    {
        try
        {
            if (!File.Exists(backupPath))
                return new RestoreOutcome(false, null, "backup not found: " + backupPath);

            string? safety = null;
            if (File.Exists(dbPath))
            {
                Directory.CreateDirectory(backupDir);
                // A second-resolution UTC stamp, so 2024-03-05 14:07:09 gives
                // pre-restore-20240305-140709.db. Runs within the same second overwrite each
                // other.
                var stamp = nowUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                safety = Path.Combine(backupDir, "pre-restore-" + stamp + ".db");
                // The snapshot must exist before the live file is replaced. If this copy throws,
                // the catch returns before the database is changed.
                File.Copy(dbPath, safety, overwrite: true);
                // Also bring current wal/shm along so the snapshot is consistent-ish.
                foreach (var ext in new[] { "-wal", "-shm" })
                    if (File.Exists(dbPath + ext))
                        File.Copy(dbPath + ext, safety + ext, overwrite: true);
            }

            // Copying to a temp file first means an interrupted copy leaves the live database
            // untouched.
            var tempPath = dbPath + ".restoring.tmp";
            File.Copy(backupPath, tempPath, overwrite: true);
            File.Move(tempPath, dbPath, overwrite: true);      // atomic same-volume swap

            // The old wal/shm no longer match the restored file.
            foreach (var ext in new[] { "-wal", "-shm" })
                if (File.Exists(dbPath + ext)) File.Delete(dbPath + ext);

            return new RestoreOutcome(true, safety, null);
        }
        catch (Exception ex)
        {
            // The safety path is dropped on failure even if the snapshot was already written, so
            // the error text is the only signal.
            return new RestoreOutcome(false, null, ex.Message);
        }
    }
}
