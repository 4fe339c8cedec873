using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnerio.Licensing;

/// <summary>
/// Authenticated, tamper-evident JSON state file ("envelope"). The logical payload
/// object is wrapped with a version header and an HMAC-SHA256 tag keyed with a hash
/// of the key material and the purpose:
/// <code>{"v":1,"payload":{...},"mac":"&lt;hex&gt;"}</code>
/// The HMAC covers the payload text exactly as stored, so every writer must go
/// through this envelope — a tool editing the inner JSON fails verification. The key
/// material is not a secret: this layer only hardens against casual editing.
/// Layout version <see cref="Version"/> is an on-disk contract: it changes only with an
/// explicit migration, never by editing 1 → 2 in place.
/// </summary>
/// <remarks>
/// Every read verifies the tag and returns <c>default</c> (with no throw) on a missing
/// file, parse failure or MAC mismatch. A failed read never loads the payload — the
/// caller treats the file as absent.
/// </remarks>
public sealed class ProtectedStateFile
{
    private const int Version = 1;
    private readonly string _filePath;
    private readonly byte[] _key;
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    public ProtectedStateFile(string filePath, string keyMaterial, string purpose)
    {
        _filePath = filePath;
        // The purpose is hashed in with the key material. The same key material under another
        // purpose gives unrelated tags, so a file signed for one purpose never verifies as
        // another.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial + ":" + purpose));
    }

    public void Write<T>(T payload)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var payloadJson = JsonSerializer.Serialize(payload, Json);
        var mac = ComputeMac(payloadJson);
        // The envelope is built as text, not serialized, so the stored payload is exactly the
        // string the MAC was computed over.
        var envelope = $"{{\"v\":{Version},\"payload\":{payloadJson},\"mac\":\"{mac}\"}}";
        File.WriteAllText(_filePath, envelope);
    }

    public T? TryRead<T>()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return default;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return default;
            }
            // Exactly three members are required. Any extra or missing member makes the read fail,
            // even when the tag would match.
            var count = 0;
            foreach (var _ in root.EnumerateObject())
            {
                count++;
            }
            if (count != 3)
            {
                return default;
            }
            // Only layout 1 is accepted. Any other or non-integer "v" counts as absent, not as a
            // reason to migrate.
            if (!root.TryGetProperty("v", out var versionElement) ||
                versionElement.ValueKind != JsonValueKind.Number ||
                !versionElement.TryGetInt32(out var version) ||
                version != Version)
            {
                return default;
            }
            if (!root.TryGetProperty("payload", out var payloadElement) || !root.TryGetProperty("mac", out var macElement))
            {
                return default;
            }
            var storedMac = macElement.GetString();
            if (storedMac is null)
            {
                return default;
            }
            // GetRawText returns the payload as it appears in the file. Reformatting or re-spacing
            // the inner JSON changes this text and breaks verification.
            var payloadJson = payloadElement.GetRawText();
            // ComputeMac emits lowercase hex, so a stored tag in uppercase never matches.
            if (!ConstantTimeEquals(ComputeMac(payloadJson), storedMac))
            {
                return default;
            }
            // Deserialization runs only after the tag matches, so unverified content never reaches
            // T.
            return JsonSerializer.Deserialize<T>(payloadJson, Json);
        }
        catch
        {
            // Every failure, including I/O and deserialization errors, reads as absent.
            return default;
        }
    }

    private string ComputeMac(string payloadJson)
    {
        return Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(payloadJson))).ToLowerInvariant();
    }

    private static bool ConstantTimeEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // FixedTimeEquals returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(ab, bb);
    }
}
