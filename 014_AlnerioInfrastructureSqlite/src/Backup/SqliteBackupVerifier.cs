using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Alnerio.Infrastructure.Sqlite.Backup;

public sealed class SqliteBackupVerifier : Alnerio.Application.Backup.IBackupVerifier
{
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");

    public bool Verify(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return false;
            using (var fs = File.OpenRead(filePath))
            {
                // Comparing the header first rejects empty, truncated or non-SQLite files before
                // SQLite opens them.
                if (fs.Length < Magic.Length) return false;
                var head = new byte[Magic.Length];
                if (fs.Read(head, 0, head.Length) < head.Length) return false;
                for (var i = 0; i < Magic.Length; i++) if (head[i] != Magic[i]) return false;
            }

            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ConnectionString;

            // Pooling is off, so disposing the connection releases the file and the caller can
            // move or delete it afterwards.
            using var conn = new SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            // quick_check returns a single "ok" row when the database is sound. Otherwise the
            // first row describes a problem, which makes this return false.
            var result = cmd.ExecuteScalar() as string;
            return result != null && string.Equals(result, "ok", StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
