using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Alnerio.Application.Common.Security;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Security;

/// <summary>
/// The first-run setup code: generated on first start, stored where only the service can read it, and checked
/// when a device pairs.
/// </summary>
/// <remarks>
/// <para>
/// The code is eight characters from an alphabet that cannot be misread once transcribed — no <c>0/O/1/I/L</c>
/// — because its whole purpose is to be copied off this machine by hand. A code that is easy to retype is the
/// difference between "first pairing is under way" and "first pairing stalls".
/// </para>
/// <para>
/// It is deliberately not printed to the log, and <see cref="FilePath"/> exposes where it lives, so the
/// operator can be pointed at the file; on a desktop it sits in a directory whose ACL excludes the
/// interactive groups (<see cref="DesktopSecretsDirectory"/>).
/// </para>
/// </remarks>
public sealed class SetupCodeStore : ISetupCodeVerifier
{
    public const string FileName   = "setup-code.txt";
    /// <summary>Unambiguous base32: no 0, O, 1, I, L.</summary>
    public const string Alphabet   = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int    Length     = 8;

    private readonly string _path;
    private readonly ILogger<SetupCodeStore> _logger;
    private readonly Lock _gate = new();

    // The code may be checked on many requests. Cache the normalized value briefly so that per-request cost is
    // not a file read; the short TTL keeps an operator rotation picked up within seconds, and EnsureExists drops
    // the cache explicitly after writing the file.
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(5);
    private string? _cached;
    private DateTime _cachedAtUtc = DateTime.MinValue;
    private DateTime _cachedWriteTimeUtc;

    public SetupCodeStore(string secretsDir, ILogger<SetupCodeStore> logger)
    {
        _path = Path.Combine(secretsDir, FileName);
        _logger = logger;
    }

    /// <summary>Where the code is kept — the operator is told this rather than it being logged.</summary>
    public string FilePath => _path;

    /// <summary>Generates the code if the file does not already exist. Safe to call on every start.</summary>
    public void EnsureExists()
    {
        // The Exists check only saves generating a code; TryCreateAtomically still decides the
        // race, and the loser simply falls through to validate the winner's file.
        if (!File.Exists(_path) && DesktopSecretsDirectory.TryCreateAtomically(_path, Generate()))
        {
            _logger.LogInformation("Generated a setup code at {Path}", _path);
        }

        // An empty or malformed file would lock everyone out, and there is no correct code to restore — generate
        // a fresh one rather than trapping the operator.
        if (ReadNormalized() is null)
        {
            // Replacing invalidates any code an operator already copied from the bad file, which
            // is acceptable because that code could never have matched.
            _logger.LogWarning("The setup code file at {Path} is not a valid code; generating a new one", _path);
            DesktopSecretsDirectory.ReplaceAtomically(_path, Generate());
        }

        // Resetting the timestamp forces the next Current to re-read even if the new file's mtime
        // equals the cached one.
        lock (_gate) _cachedAtUtc = DateTime.MinValue; // re-read on next Check (the file may have been rotated)
    }

    public SetupCodeCheck Check(string? supplied)
    {
        // Empty input is reported as Missing rather than Mismatch so callers can tell "no code
        // given" from "wrong code".
        if (string.IsNullOrWhiteSpace(supplied)) return SetupCodeCheck.Missing;

        var expected = Current();
        var given = Normalize(supplied);
        // A missing or unreadable stored code always yields Mismatch, so no supplied value can
        // pass while the file is bad.
        if (expected is null || given is null) return SetupCodeCheck.Mismatch;

        // Constant-time compare of the normalized forms, so neither case nor hyphenation can be probed for
        // timing differences.
        var ok = CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(given));

        // Both strings are exactly Length ASCII characters here, so the fixed-time compare never
        // short-circuits on length.
        return ok ? SetupCodeCheck.Match : SetupCodeCheck.Mismatch;
    }

    /// <summary>A fresh code: <see cref="Length"/> characters from <see cref="Alphabet"/>.</summary>
    public static string Generate()
    {
        Span<char> chars = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
        {
            // GetInt32 draws uniformly over 32 symbols, giving 32^8 = 2^40 possible codes, about
            // 1.1 trillion.
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return new string(chars);
    }

    /// <summary>
    /// Upper-cases and strips separators and whitespace, so a code typed in lower case or copied with a hyphen
    /// still matches. Returns null when what remains is not a valid code at all.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;

        var sb = new StringBuilder(Length);
        foreach (var c in raw)
        {
            // U+FEFF is skipped so a byte-order mark left by an editor at the start of the file
            // does not make the stored code invalid.
            if (char.IsWhiteSpace(c) || c is '-' or '\uFEFF') continue;

            var up = char.ToUpperInvariant(c);
            if (Alphabet.IndexOf(up) < 0) return null; // not one of ours — fail fast rather than matching a prefix
            sb.Append(up);
            // Stops as soon as a ninth character appears, so an overlong paste is rejected without
            // scanning the rest.
            if (sb.Length > Length) return null;
        }

        return sb.Length == Length ? sb.ToString() : null;
    }

    /// <summary>
    /// The expected code, re-read when the file changes or the short cache expires, so that a check does not
    /// mean a disk read each time.
    /// </summary>
    private string? Current()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // A missing file gives MinValue, so deleting the code file also invalidates the cache.
            var writeTime = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;

            // Re-read at most every few seconds, and immediately when the file's mtime changes.
            if (now - _cachedAtUtc < CacheFor && writeTime == _cachedWriteTimeUtc)
            {
                return _cached;
            }

            _cached = ReadNormalized();
            _cachedWriteTimeUtc = writeTime;
            _cachedAtUtc = now;
            return _cached;
        }
    }

    private string? ReadNormalized()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Only the first line counts, so a trailing newline or notes added below the code are
            // ignored; a CR left by Windows line endings is whitespace and dropped by Normalize.
            var first = File.ReadAllText(_path, Encoding.UTF8).Split('\n', 2)[0];
            return Normalize(first);
        }
        catch (Exception ex)
        {
            // Read errors degrade to null, which EnsureExists treats as invalid and Check treats
            // as Mismatch.
            _logger.LogWarning(ex, "Could not read the setup code at {Path}", _path);
            return null;
        }
    }
}
