using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Alnerio.Licensing;

/// <summary>
/// Produces a stable identity for this installation.
/// <para>
/// The hard identity is the motherboard UUID (<c>Win32_ComputerSystemProduct</c>). The MachineGuid
/// fallback exists only for hardware/VMs that report a placeholder or no board UUID; it is not, by
/// itself, sufficient against a determined repackager.
/// </para>
/// <para>
/// The fingerprint is a hash, so the licence file does not carry the hardware identifiers themselves.
/// </para>
/// </summary>
public sealed class MachineFingerprint
{
    /// <summary>File name of the remembered fingerprint source, kept beside the install id.</summary>
    public const string SourceFileName = "fingerprint.source";

    private const string SourceFormatTag = "alnerio-fingerprint-source v1";

    private readonly string _installIdPath;

    public MachineFingerprint(string installIdPath)
    {
        _installIdPath = installIdPath;
    }

    /// <summary>Where the last trusted fingerprint source is remembered.</summary>
    public string SourcePath => Path.Combine(Path.GetDirectoryName(_installIdPath) ?? ".", SourceFileName);

    /// <summary>Compute the current fingerprint from the machine this code is running on.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public string Compute() => Compute(ReadBoardUuidFromWmi, TryGetMachineGuid());

    /// <summary>
    /// Computes the fingerprint from a supplied board UUID reader and MachineGuid.
    /// <para>
    /// The first good board UUID read is remembered, and when the board UUID cannot be read the value
    /// remembered for the same MachineGuid keeps the identity stable.
    /// </para>
    /// </summary>
    public string Compute(Func<string?> readBoardUuid, string? machineGuid)
    {
        // The null check comes first, before the install id file is created or read.
        ArgumentNullException.ThrowIfNull(readBoardUuid);
        // The install id is created before the board read, so it exists even when WMI fails.
        var install = GetOrCreateInstallId();
        string? live;
        try
        {
            // A null or blank read becomes "" and a thrown read becomes null. Both go to the
            // recall branch.
            live = readBoardUuid()?.Trim() ?? "";
        }
        catch
        {
            live = null;
        }

        string boardUuid;
        if (string.IsNullOrEmpty(live))
        {
            // WMI is unavailable or returned nothing. Fall back to the UUID seen last time THIS
            // MachineGuid was fingerprinted.
            boardUuid = RecallSource(machineGuid) ?? "";
        }
        else
        {
            // Only a fresh, non-empty read is stored, so a recalled value never overwrites the
            // source file.
            RememberSource(live, machineGuid);
            boardUuid = live;
        }

        // Recall can still give "", which makes Derive use the MachineGuid or unknown-board
        // identity.
        return Derive(boardUuid, machineGuid ?? "", install);
    }

    private static string NormalizeMachineGuid(string? machineGuid) =>
        machineGuid?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// The layout is the tag, then the normalised MachineGuid, then the board UUID, one per line.
    /// RecallSource depends on this order.
    /// </summary>
    private string SourceContent(string board, string? machineGuid) =>
        string.Join('\n', SourceFormatTag, NormalizeMachineGuid(machineGuid), board) + '\n';

    /// <summary>Best-effort: a read-only volume must not make a readable board UUID unusable.</summary>
    private void RememberSource(string board, string? machineGuid)
    {
        try
        {
            var content = SourceContent(board, machineGuid);
            var path = SourcePath;
            // Skipping identical content avoids rewriting the file on every start.
            if (File.Exists(path) && File.ReadAllText(path) == content)
            {
                return;
            }

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writing to a temp file and then moving it means a reader sees either the old file or
            // the whole new one, never a partial write.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Never remembered is better than the fingerprint telling the customer they are unlicensed.
        }
    }

    /// <summary>
    /// The board UUID recorded for this MachineGuid, or null when nothing has been recorded for this
    /// machine yet or the recollection is unreadable.
    /// <para>
    /// The MachineGuid check stops a copied file recalling a UUID without also knowing the box's
    /// <c>HKLM:\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>.
    /// </para>
    /// </summary>
    private string? RecallSource(string? machineGuid)
    {
        try
        {
            var path = SourcePath;
            if (!File.Exists(path))
            {
                return null;
            }

            // Carriage returns are stripped so a file saved with CRLF line endings still matches
            // the tag and the GUID.
            var parts = File.ReadAllText(path).Replace("\r", "").Split('\n');
            if (parts.Length < 3 || parts[0] != SourceFormatTag)
            {
                return null;
            }

            var guid = NormalizeMachineGuid(machineGuid);
            // An empty MachineGuid never recalls anything, because an empty line would otherwise
            // match any file.
            if (guid.Length == 0 || parts[1] != guid)
            {
                return null;
            }

            return parts[2];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pure derivation. Placeholder or empty motherboard UUIDs fall through to the machine-guid
    /// branch. The install id is mixed in as an *installation* identity.
    /// </summary>
    public static string Derive(string? boardUuid, string? machineGuid, string installId)
    {
        var board = boardUuid?.Trim() ?? "";
        string hardwareIdentity;
        // A board UUID is used only if it parses and is not a known placeholder. It is reformatted
        // as uppercase "D", so braces or case differences give the same hash.
        if (Guid.TryParse(board, out _) && !PlaceholderUuids.Contains(board))
        {
            hardwareIdentity = "board:" + Guid.Parse(board).ToString("D").ToUpperInvariant();
        }
        else if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            hardwareIdentity = "machine:" + machineGuid.Trim().ToLowerInvariant();
        }
        else
        {
            // Last resort: the install id alone marks this installation.
            hardwareIdentity = "unknown-board";
        }

        // The "v2|" prefix is part of the hashed input, so changing it changes every fingerprint
        // and breaks machine-bound licences. The output is 64 lowercase hex characters.
        var material = "v2|" + hardwareIdentity + "|" + installId.Trim().ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private string GetOrCreateInstallId()
    {
        if (File.Exists(_installIdPath))
        {
            var existing = File.ReadAllText(_installIdPath).Trim();
            // Content that does not parse as a GUID is replaced by a new id, which changes the
            // fingerprint.
            if (Guid.TryParse(existing, out var parsed))
            {
                // The parsed value is re-formatted to the canonical lowercase "D" form, so the
                // same id always hashes the same way.
                return parsed.ToString();
            }
        }

        var dir = Path.GetDirectoryName(_installIdPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var generated = Guid.NewGuid().ToString();
        File.WriteAllText(_installIdPath, generated);
        return generated;
    }

    /// <summary>Board UUIDs that are placeholders rather than real identities.</summary>
    private static readonly HashSet<string> PlaceholderUuids = new(StringComparer.OrdinalIgnoreCase)
    {
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "03000200-0400-0500-0006-000700080009",
        "00020003-0004-0005-0006-000700080009",
    };

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadBoardUuidFromWmi()
    {
        using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
        // The first non-blank UUID among the returned objects wins.
        foreach (var obj in searcher.Get().Cast<ManagementObject>())
        {
            var value = obj["UUID"]?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? TryGetMachineGuid()
    {
        try
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return sub?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
