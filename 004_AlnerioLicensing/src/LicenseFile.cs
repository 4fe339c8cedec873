using System.Text;
using System.Text.Json;

namespace Alnerio.Licensing;

/// <summary>A signed license envelope. The wire format is BEGIN/SIGNATURE/END base64.</summary>
public sealed record LicenseFile(LicensePayload Payload, byte[] Signature)
{
    /// <summary>
    /// These options define the signed bytes, so changing the naming policy or indentation changes
    /// CanonicalBytes and breaks signatures on newly built files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };

    /// <summary>The bytes that are covered by the signature: canonical JSON of the payload.</summary>
    public static byte[] CanonicalBytes(LicensePayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, Json);

    /// <summary>The exact bytes signed for this license file.</summary>
    public byte[] SignedBytes { get; init; } = CanonicalBytes(Payload);

    /// <summary>Encode the wire-format text file (BEGIN/SIGNATURE/END envelope).</summary>
    public string ToWireFormat()
    {
        // Encodes SignedBytes rather than re-serializing Payload, so a parsed file writes back
        // byte-for-byte with its signature still matching.
        string payloadB64 = Convert.ToBase64String(SignedBytes);
        string signatureB64 = Convert.ToBase64String(Signature);
        StringBuilder sb = new();

        sb.AppendLine("-----BEGIN ALNERIO LICENSE-----");
        sb.AppendLine(payloadB64);
        sb.AppendLine("-----SIGNATURE-----");
        sb.AppendLine(signatureB64);
        sb.Append("-----END ALNERIO LICENSE-----");

        return sb.ToString();
    }

    /// <summary>Parse the wire-format text file.</summary>
    public static LicenseFile FromWireFormat(string text)
    {
        // Splitting on LF and trimming CR and spaces accepts both LF and CRLF files, as well as
        // indented lines.
        string[] lines = text.Split('\n').Select(l => l.Trim('\r', ' ')).ToArray();

        // A legacy MIMETIA header switches the expected marker pair, and any marker of the other
        // prefix is rejected, so the two prefixes never mix.
        bool legacyMimetia = lines.Contains("-----BEGIN MIMETIA LICENSE-----");
        string prefix = legacyMimetia ? "MIMETIA" : "ALNERIO";
        string oldPrefix = legacyMimetia ? "ALNERIO" : "MIMETIA";
        string begin = "-----BEGIN " + prefix + " LICENSE-----";
        string end = "-----END " + prefix + " LICENSE-----";
        // Each marker must appear exactly once, so IndexOf below finds the only occurrence.
        if (lines.Contains("-----BEGIN " + oldPrefix + " LICENSE-----") ||
            lines.Contains("-----END " + oldPrefix + " LICENSE-----") ||
            lines.Count(line => line == begin) != 1 ||
            lines.Count(line => line == end) != 1 ||
            lines.Count(line => line == "-----SIGNATURE-----") != 1)
        {
            throw new LicenseFormatException("License envelope markers must be a single matching pair");
        }

        int beginIdx = Array.IndexOf(lines, begin);
        int sigIdx = Array.IndexOf(lines, "-----SIGNATURE-----");
        int endIdx = Array.IndexOf(lines, end);

        // Markers must appear in the order BEGIN, SIGNATURE, END.
        if (beginIdx < 0 || sigIdx < 0 || endIdx < 0 ||
            beginIdx >= sigIdx || sigIdx >= endIdx)
        {
            throw new LicenseFormatException("License file is missing one of the BEGIN / SIGNATURE / END markers");
        }

        // Base64 may span several lines and is joined without separators. An empty section decodes
        // to no bytes and then fails JSON parsing.
        string payloadB64 = string.Concat(lines.Skip(beginIdx + 1).Take(sigIdx - beginIdx - 1));
        string signatureB64 = string.Concat(lines.Skip(sigIdx + 1).Take(endIdx - sigIdx - 1));

        byte[] signedBytes;
        byte[] signature;
        try
        {
            signedBytes = Convert.FromBase64String(payloadB64);
            signature = Convert.FromBase64String(signatureB64);
        }
        catch (FormatException fex)
        {
            throw new LicenseFormatException("License file has invalid base64 data", fex);
        }

        LicensePayload payload;
        try
        {
            // A JSON null throws LicenseFormatException directly, which the JsonException handler
            // does not catch.
            payload = JsonSerializer.Deserialize<LicensePayload>(signedBytes, Json)
                ?? throw new LicenseFormatException("License payload deserialized to null");
        }
        catch (JsonException jex)
        {
            throw new LicenseFormatException("License payload is not valid JSON", jex);
        }

        // Keeps the decoded bytes instead of re-serializing, so signature checks cover exactly
        // what was signed.
        return new LicenseFile(payload, signature) { SignedBytes = signedBytes };
    }
}

/// <summary>Thrown when a license file cannot be parsed at all (malformed, not signature failure).</summary>
public sealed class LicenseFormatException : Exception
{
    public LicenseFormatException(string message) : base(message) { }
    public LicenseFormatException(string message, Exception inner) : base(message, inner) { }
}
