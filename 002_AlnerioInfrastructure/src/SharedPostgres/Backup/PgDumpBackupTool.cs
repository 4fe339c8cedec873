/*
 * Backs up and restores a PostgreSQL database by starting pg_dump and pg_restore as child
 * processes and passing the archive through their standard streams as a byte array. Each public
 * method gives RunAsync a tool name, an optional connection and the tool's own arguments. RunAsync
 * adds the connection flags, puts the password in the environment, and collects the exit code, the
 * stdout bytes and the stderr text. Locate chooses the executable from the configured folder, then
 * from PATH, then from the newest Debian versioned folder. A non-zero exit becomes an
 * InvalidOperationException that carries the trimmed stderr.
 */
using System.Diagnostics;

namespace Alnerio.Infrastructure.SharedPostgres.Backup;

/// <summary>
/// Runs PostgreSQL's own client tools (<c>pg_dump</c> / <c>pg_restore</c>, Debian's
/// postgresql-client package) as child processes. Dumps use the custom archive format; the
/// password travels in PGPASSWORD, never on the command line.
/// </summary>
public sealed class PgDumpBackupTool : IPgBackupTool
{
    /// <summary>
    /// When this is null, Locate searches again on every run, because the resolved path is not
    /// cached.
    /// </summary>
    private readonly string? _binDirectory;

    /// <param name="binDirectory">Folder holding pg_dump and pg_restore; null finds them on PATH or
    /// under /usr/lib/postgresql/*/bin.</param>
    public PgDumpBackupTool(string? binDirectory = null) => _binDirectory = binDirectory;

    public async Task<byte[]> DumpAsync(PgConnectionInfo connection, CancellationToken ct = default)
    {
        // The whole archive comes back in memory from stdout, and ownership and grant statements
        // are left out of it.
        var (code, output, error) = await RunAsync("pg_dump", connection,
            ["--format=custom", "--no-owner", "--no-privileges", "--dbname", connection.Database], null, ct);
        if (code != 0)
            throw new InvalidOperationException($"pg_dump failed ({code}): {error.Trim()}");
        return output;
    }

    public async Task RestoreAsync(PgConnectionInfo connection, byte[] dump, string targetDatabase, CancellationToken ct = default)
    {
        // The dump is written to stdin and restored into targetDatabase rather than
        // connection.Database; --exit-on-error makes the first failing statement end the run with
        // a non-zero code.
        var (code, _, error) = await RunAsync("pg_restore", connection,
            ["--no-owner", "--no-privileges", "--exit-on-error", "--dbname", targetDatabase], dump, ct);
        if (code != 0)
            throw new InvalidOperationException($"pg_restore failed ({code}): {error.Trim()}");
    }

    public async Task<string> GetDumpVersionAsync(CancellationToken ct = default)
    {
        // No connection is passed here, so no host flags or PGPASSWORD are added; the version text
        // is read from stdout as UTF-8.
        var (code, output, error) = await RunAsync("pg_dump", null, ["--version"], null, ct);
        if (code != 0)
            throw new InvalidOperationException($"pg_dump --version failed ({code}): {error.Trim()}");
        return System.Text.Encoding.UTF8.GetString(output).Trim();
    }

    private async Task<(int Code, byte[] Output, string Error)> RunAsync(
        string tool, PgConnectionInfo? connection, string[] arguments, byte[]? input, CancellationToken ct)
    {
        var start = new ProcessStartInfo(Locate(tool))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
        };
        if (connection is not null)
        {
            start.ArgumentList.Add("--host");
            start.ArgumentList.Add(connection.Host);
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(connection.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add("--username");
            start.ArgumentList.Add(connection.Username);
            // --no-password stops the tool from prompting, so a missing or wrong PGPASSWORD fails
            // instead of waiting for input.
            start.ArgumentList.Add("--no-password");
            start.Environment["PGPASSWORD"] = connection.Password;
        }
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"{tool} could not be started.");
        try
        {
            using var output = new MemoryStream();
            // Stdout and stderr are drained concurrently before the input is written and before
            // waiting for exit, so a full pipe buffer cannot stall the child.
            var readOutput = process.StandardOutput.BaseStream.CopyToAsync(output, ct);
            var readError = process.StandardError.ReadToEndAsync(ct);
            if (input is not null)
            {
                await process.StandardInput.BaseStream.WriteAsync(input, ct);
                // Closing stdin marks the end of the archive; without it pg_restore would keep
                // waiting for more input.
                process.StandardInput.Close();
            }
            await readOutput;
            var error = await readError;
            await process.WaitForExitAsync(ct);
            return (process.ExitCode, output.ToArray(), error);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the child and its descendants are killed; a failed kill is ignored
            // and the cancellation is rethrown.
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw;
        }
    }

    private string Locate(string tool)
    {
        if (_binDirectory is not null)
            return Path.Combine(_binDirectory, tool);

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (dir.Length > 0 && File.Exists(Path.Combine(dir, tool)))
                return Path.Combine(dir, tool);
        }

        // Debian keeps each major version's tools in its own folder; the newest can read and dump
        // any older server.
        const string debianRoot = "/usr/lib/postgresql";
        if (Directory.Exists(debianRoot))
        {
            // The version is parsed from the folder two levels above the file, so with folders 13
            // and 16 the path under 16 sorts first; an unparsable folder name counts as 0.
            var newest = Directory.GetDirectories(debianRoot)
                .Select(d => Path.Combine(d, "bin", tool))
                .Where(File.Exists)
                .OrderByDescending(p => int.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(p))), out var v) ? v : 0)
                .FirstOrDefault();
            if (newest is not null)
                return newest;
        }

        return tool;
    }
}
