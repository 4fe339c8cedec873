using System.Text.Json;

namespace Alnerio.Api.Updates;

/// <summary>The shared <c>terminal-update</c> library sub-path and the manifest rendered from it.</summary>
public static class TerminalUpdateManifest
{
    public const string DirectoryName = "terminal-update";
    public const string DescriptorFileName = "terminal-update.json";
    public const string Target = "windows-x86_64";

    /// <summary>
    /// Read the Windows terminal update descriptor from the API webroot. A missing, malformed or
    /// invalid descriptor, or one whose named payload is absent on disk, reads as <c>null</c>
    /// ("no update") rather than throwing.
    /// </summary>
    public static TerminalUpdateDescriptor? TryRead(string? webRootPath)
    {
        if (string.IsNullOrWhiteSpace(webRootPath))
            return null;

        // The payload named in the descriptor must sit in this same directory. Render builds its
        // public URL from the same sub-path.
        var directory = Path.Combine(webRootPath, DirectoryName);
        var descriptor = Path.Combine(directory, DescriptorFileName);
        if (!File.Exists(descriptor))
            return null;

        TerminalUpdateDescriptor? parsed;
        try
        {
            // Web defaults make property matching case-insensitive. Only malformed JSON is caught
            // here.
            parsed = JsonSerializer.Deserialize<TerminalUpdateDescriptor>(File.ReadAllText(descriptor), ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        // Deserialize returns null for a JSON literal null.
        if (parsed is null || !IsValid(parsed))
            return null;

        // A valid descriptor still reads as no update until its payload file exists beside it.
        return File.Exists(Path.Combine(directory, parsed.FileName)) ? parsed : null;
    }

    /// <summary>True when the named parts are present and the version is plainly dotted-numeric.</summary>
    public static bool IsValid(TerminalUpdateDescriptor d)
    {
        // Any suffix after '-' or '+' is dropped before parsing. Version.TryParse needs at least
        // alnerio.minor, and Build is -1 when only two parts are present, so at least three numeric
        // parts are required: "1.4.2-beta" passes, while "1.4" and "v1.4.2" fail.
        if (string.IsNullOrWhiteSpace(d.Version) ||
            !Version.TryParse(d.Version.Split('-', '+')[0], out var v) || v.Build < 0)
            return false;

        // The file name must be a bare name: GetFileName strips any directory part, so
        // "sub/app.exe" does not equal its own file name and is rejected. A name containing ".."
        // is also rejected.
        return !string.IsNullOrWhiteSpace(d.FileName) && d.FileName == Path.GetFileName(d.FileName) &&
               !d.FileName.Contains("..") &&
               !string.IsNullOrWhiteSpace(d.Signature);
    }

    /// <summary>
    /// Render the full typed release manifest: the shared metadata plus the single
    /// <see cref="Target" /> platform whose <c>url</c> points at the shared sub-path off the given
    /// public base URL.
    /// </summary>
    public static TerminalUpdateManifestDto Render(TerminalUpdateDescriptor d, string publicBaseUrl)
    {
        var url = $"{publicBaseUrl.TrimEnd('/')}/{DirectoryName}/{Uri.EscapeDataString(d.FileName)}";
        return new TerminalUpdateManifestDto(
            d.Version,
            d.Notes ?? string.Empty,
            string.IsNullOrWhiteSpace(d.PubDate) ? null : d.PubDate,
            new Dictionary<string, TerminalUpdatePlatformDto>
                { [Target] = new TerminalUpdatePlatformDto(url, d.Signature) });
    }

    /// <summary>
    /// The descriptor keys are already given by JsonPropertyName. The Web defaults add
    /// case-insensitive matching and quoted-number handling.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>Sidecar descriptor: the manifest's metadata plus the payload it points at.</summary>
public sealed record TerminalUpdateDescriptor(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("fileName")] string FileName,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string Signature,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("pubDate")] string PubDate,
    [property: System.Text.Json.Serialization.JsonPropertyName("notes")] string Notes);

/// <summary>Public typed release manifest published beside the updater sidecar.</summary>
public sealed record TerminalUpdateManifestDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("notes")] string Notes,
    [property: System.Text.Json.Serialization.JsonPropertyName("pub_date")] string? PubDate,
    [property: System.Text.Json.Serialization.JsonPropertyName("platforms")] IReadOnlyDictionary<string, TerminalUpdatePlatformDto> Platforms);

/// <summary>One concrete platform target in the published update manifest.</summary>
public sealed record TerminalUpdatePlatformDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string Signature);
