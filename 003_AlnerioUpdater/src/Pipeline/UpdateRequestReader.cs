using System;
using Alnerio.Updater.Core.Verification;
using System.Text.Json;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// Thrown by <see cref="UpdateRequestReader.Read"/> for a request that is empty, not
/// well-formed JSON, not a JSON object, or missing a non-empty <c>updateId</c> — a caller
/// error to fix and resubmit.
/// </summary>
public sealed class UpdateRequestFormatException : Exception
{
    public UpdateRequestFormatException(string message) : base(message)
    {
    }
}

/// <summary>
/// What the local request drop file resolves to once parsed: the update id the
/// idempotency store is keyed by, plus the path fields
/// (<see cref="UpdateRequest"/>) the rest of the pipeline consumes.
/// </summary>
public sealed record ParsedRequest(string UpdateId, UpdateRequest CoreRequest);

/// <summary>
/// Parses the local request drop file with `System.Text.Json`. A missing `updateId` is a
/// <see cref="UpdateRequestFormatException"/>; the other fields are optional strings here
/// and are checked by the caller.
/// </summary>
public static class UpdateRequestReader
{
    public static ParsedRequest Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new UpdateRequestFormatException("request file is empty");
        }

        JsonDocument document;
        try
        {
            // Only well-formedness is checked here; any other exception from parsing is not
            // translated.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new UpdateRequestFormatException("request is not well-formed JSON: " + ex.Message);
        }

        // The document is disposed on every path after a successful parse, including the format
        // errors thrown inside.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new UpdateRequestFormatException("request must be a JSON object");
            }

            var updateId = ReadString(document.RootElement, "updateId");
            // Whitespace-only ids are rejected here, matching the checks the processed-request
            // store applies.
            if (string.IsNullOrWhiteSpace(updateId))
            {
                throw new UpdateRequestFormatException("request is missing a non-empty 'updateId'");
            }

            var coreRequest = new UpdateRequest
            {
                UpdateId = updateId,
                InstallPath = ReadString(document.RootElement, "installPath"),
                ServiceName = ReadString(document.RootElement, "serviceName"),
                BackupPath = ReadString(document.RootElement, "backupPath"),
                StagingPath = ReadString(document.RootElement, "stagingPath"),
                HealthCheckUrl = ReadString(document.RootElement, "healthCheckUrl"),
            };

            return new ParsedRequest(updateId, coreRequest);
        }
    }

    private static string? ReadString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
