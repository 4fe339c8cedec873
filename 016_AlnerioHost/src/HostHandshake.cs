/*
 * Turns the single JSON line a parent process writes on stdin into a validated record of server
 * address, registration token, terminal name, parent process id and shell version. Parse rejects
 * every malformed or missing required field with a FormatException, and fills in defaults for the
 * optional ones. The registration token is reduced to a short hash that names the per-terminal
 * mutex and the printed-jobs file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnerio.Host;

public sealed record HostHandshake(Uri ServerUrl, string RegistrationToken, string TerminalName, int ParentPid, string ShellVersion)
{
    public static HostHandshake Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            throw new FormatException("The handshake line is empty.");

        JsonDocument document;
        try
        {
            // A parse failure is rethrown as FormatException, so callers only need to catch one
            // exception type for any bad line.
            document = JsonDocument.Parse(line);
        }
        catch (JsonException parseError)
        {
            throw new FormatException("The handshake line is not JSON.", parseError);
        }

        // The document is disposed once parsing ends; every value kept afterwards is a string,
        // number or Uri read out of it.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("The handshake line is not a JSON object.");

            if (!Uri.TryCreate(ReadString(root, "serverUrl"), UriKind.Absolute, out var serverUrl)
                || (serverUrl.Scheme != Uri.UriSchemeHttp && serverUrl.Scheme != Uri.UriSchemeHttps))
            {
                throw new FormatException("The handshake has no usable serverUrl.");
            }

            if (!root.TryGetProperty("registration", out var registration)
                || registration.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("The handshake has no registration.");
            }

            var registrationToken = ReadString(registration, "token");
            if (string.IsNullOrWhiteSpace(registrationToken))
                throw new FormatException("The registration has no token.");

            // The name is optional and becomes an empty string. The token, by contrast, must be
            // present and non-blank.
            var terminalName = ReadString(registration, "name") ?? string.Empty;

            // TryGetInt32 fails for values such as 3.5 or 3000000000, so those count as missing,
            // just like zero or a negative id.
            if (!root.TryGetProperty("parentPid", out var parent)
                || parent.ValueKind != JsonValueKind.Number
                || !parent.TryGetInt32(out var parentPid)
                || parentPid <= 0)
            {
                throw new FormatException("The handshake has no parentPid.");
            }

            // A missing or non-string shellVersion becomes "0.0.0".
            var shellVersion = ReadString(root, "shellVersion") ?? "0.0.0";

            return new HostHandshake(serverUrl, registrationToken, terminalName, parentPid, shellVersion);
        }
    }

    /// <summary>Cross-process mutual exclusion, keyed on the registration token.</summary>
    public string MutexName()
        => @"Global\Alnerio.Host." + RegistrationKey();

    /// <summary>
    /// SHA-256 of the UTF-8 token, rendered as uppercase hex and cut to the first 16 characters (8
    /// bytes). The same token always yields the same key.
    /// </summary>
    public string RegistrationKey()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(RegistrationToken)))[..16];

    /// <summary>Leaves the registration token out, so logging the handshake does not leak it.</summary>
    public override string ToString()
        => $"HostHandshake {{ ServerUrl = {ServerUrl}, TerminalName = {TerminalName}, ParentPid = {ParentPid}, ShellVersion = {ShellVersion} }}";

    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
