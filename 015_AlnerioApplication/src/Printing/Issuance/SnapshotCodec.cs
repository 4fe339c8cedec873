using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// The frozen bytes behind a signed number. A snapshot is UTF-8 JSON, stored
/// either raw ("none") or Brotli-compressed ("br"). Decoding checks the
/// codec, the recorded size and the UTF-8 encoding, and yields the same JSON
/// that was encoded.
/// </summary>
public static class SnapshotCodec
{
    /// <summary>
    /// The ceiling both directions are checked against: a row claiming to
    /// inflate beyond a megabyte is corruption, not a bill.
    /// </summary>
    public const int MaxDecodedBytes = 1024 * 1024;

    /// <summary>
    /// Below this, compression costs more than it saves, so the bytes are
    /// kept raw.
    /// </summary>
    public const int RawBelowBytes = 256;

    // Quality 5, window 22: a bill is a few kilobytes and must encode quickly.
    private const int BrotliQuality = 5;
    /// <summary>
    /// The window is the log2 of its size, 22 giving 4 MiB, which already exceeds MaxDecodedBytes.
    /// </summary>
    private const int BrotliWindow = 22;

    /// <summary>Encodes a snapshot for storage under the current framing.</summary>
    public static EncodedSnapshot Encode(string json)
    {
        // Both limits count UTF-8 bytes, not characters, so non-ASCII text such as Arabic names
        // fills them sooner.
        var raw = Encoding.UTF8.GetBytes(json);
        if (raw.Length > MaxDecodedBytes)
            throw new InvalidDataException(
                $"A receipt snapshot is at most {MaxDecodedBytes} bytes ({raw.Length}).");
        // Below the threshold the raw bytes are stored under "none"; Decode accepts either codec,
        // so the choice never affects what is read back.
        if (raw.Length < RawBelowBytes)
            return new EncodedSnapshot(raw, "none", raw.Length);

        // The buffer is sized for the worst case, so a single final-block call is expected to
        // finish; anything other than Done is treated as a failure rather than retried.
        var compressed = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
        using var encoder = new BrotliEncoder(BrotliQuality, BrotliWindow);
        var status = encoder.Compress(raw, compressed, out _, out var written, isFinalBlock: true);
        if (status != OperationStatus.Done)
            throw new InvalidDataException($"Brotli could not compress the snapshot ({status}).");

        // The recorded size is the raw UTF-8 length, which Decode uses to size its output buffer
        // exactly.
        return new EncodedSnapshot(compressed[..written], "br", raw.Length);
    }

    /// <summary>Encodes the snapshot as raw, uncompressed UTF-8 JSON.</summary>
    public static EncodedSnapshot EncodeRaw(string json)
    {
        // Unlike Encode, no MaxDecodedBytes ceiling is applied here, so Decode rejects anything
        // this produces beyond a megabyte.
        var bytes = Encoding.UTF8.GetBytes(json);
        return new EncodedSnapshot(bytes, "none", bytes.Length);
    }

    /// <summary>
    /// Recovers the snapshot's UTF-8 JSON from what sits on disk.
    /// </summary>
    public static string Decode(byte[]? bytes, string encoding, int uncompressedBytes)
    {
        if (bytes is null)
            throw new InvalidDataException("The issuance has no snapshot.");
        // This check comes before any allocation, so a corrupt size cannot demand a buffer beyond
        // a megabyte.
        if (uncompressedBytes is < 0 or > MaxDecodedBytes)
            throw new InvalidDataException(
                $"A snapshot decodes to at most {MaxDecodedBytes} bytes.");

        byte[] utf8;
        switch (encoding)
        {
            case "none":
                utf8 = bytes;
                break;

            case "br":
                // The buffer is exactly the recorded size: data inflating further stops short of
                // Done, and data inflating to less leaves written short; both are rejected.
                utf8 = new byte[uncompressedBytes];
                using (var decoder = new BrotliDecoder())
                {
                    var status = decoder.Decompress(bytes, utf8, out var consumed, out var written);
                    // Requiring every input byte to be consumed rejects trailing bytes after a
                    // complete stream.
                    if (status != OperationStatus.Done || written != uncompressedBytes
                        || consumed != bytes.Length)
                        throw new InvalidDataException(
                            $"The snapshot is not valid Brotli data ({status}).");
                }
                break;

            default:
                throw new InvalidDataException($"Unknown snapshot encoding '{encoding}'.");
        }

        // For "none" this is the only size check; for "br" it always holds once the check above
        // passes.
        if (utf8.Length != uncompressedBytes)
            throw new InvalidDataException("The snapshot's length does not match its recorded size.");

        // A strict decoder, because the default substitutes U+FFFD for invalid bytes and would
        // silently hand back different JSON; no BOM is emitted.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(utf8); }
        catch (ArgumentException ex) { throw new InvalidDataException("The snapshot is not valid UTF-8.", ex); }
    }
}

/// <summary>
/// What a snapshot becomes for storage: the stored bytes, their codec and
/// the size they decode to, which only make sense together.
/// </summary>
public sealed record EncodedSnapshot(byte[] Bytes, string Encoding, int UncompressedBytes);
