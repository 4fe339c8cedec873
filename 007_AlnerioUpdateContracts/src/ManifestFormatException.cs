namespace Alnerio.Update.Contracts;

/// <summary>
/// The manifest file exists but is not a well-formed <c>signed-manifest</c>:
/// malformed JSON, an unmapped member (<c>JsonUnmappedMemberHandling.Disallow</c>
/// — FR-032), missing / wrong-typed fields, or a payload over the 262144-char
/// cap (NFR-008). Distinct from
/// <see cref="ManifestValidationException"/>: the bytes were not even a signed
/// manifest. The message is a bounded, control-char-stripped excerpt
/// (FR-033) — never the raw file.
/// </summary>
public sealed class ManifestFormatException : Exception
{
    /// <summary>
    /// The message is expected to be the bounded excerpt built by the caller; it is not shortened
    /// here.
    /// </summary>
    public ManifestFormatException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying JsonException as the inner exception for diagnosis while the message
    /// stays bounded.
    /// </summary>
    public ManifestFormatException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
