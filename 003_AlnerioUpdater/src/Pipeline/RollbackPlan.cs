using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// What the runner recorded about the most recent applied update: the update id, the
/// version before it, and the version it applied.
/// </summary>
public sealed record RollbackPlan
{
    /// <summary>The applied update's id.</summary>
    [JsonPropertyName("updateId")]
    public required string UpdateId { get; init; }

    /// <summary>The install's version before this update — null when no prior version is known.</summary>
    [JsonPropertyName("priorVersion")]
    public string? PriorVersion { get; init; }

    /// <summary>The update's version — what a rollback reverts FROM.</summary>
    [JsonPropertyName("targetVersion")]
    public required string TargetVersion { get; init; }
}

/// <summary>
/// Read/write side of the rollback plan, owning only its own file name under the caller's
/// state directory. Not thread-safe by itself — callers serialize access.
/// </summary>
public sealed class RollbackPlanStore
{
    private const string FileName = "rollback-plan.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _stateDir;
    private readonly string _path;

    public RollbackPlanStore(string stateDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);
        _stateDir = stateDir;
        _path = Path.Combine(stateDir, FileName);
    }

    /// <summary>
    /// Temp-then-replace, not a direct `File.WriteAllText`: a crash mid-write would
    /// otherwise leave a half-written `rollback-plan.json` that <see cref="Read"/> cannot
    /// parse at all.
    /// </summary>
    public void Write(RollbackPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Directory.CreateDirectory(_stateDir);
        // The fixed temp name beside the target keeps the final move on the same volume.
        var tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(plan, Json));
        // Overwrite replaces the previous plan in one move, so a reader sees either the old record
        // or the new one.
        File.Move(tempPath, _path, overwrite: true);
    }

    public RollbackPlan? Read()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            // Unreadable or malformed content reads as "no plan", the same as a missing file.
            return JsonSerializer.Deserialize<RollbackPlan>(File.ReadAllText(_path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Deletes the record (idempotent) and any stranded temp file from a crash during a prior <see cref="Write"/>.</summary>
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
        // A temp file left by a crash between its write and the move is cleared here too.
        var tempPath = _path + ".tmp";
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }
    }
}
