namespace Alnerio.Domain.Entities.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// Canvas configuration tied to an EntityType — lets authorized users design
/// reception/layout desk screens (grid, dots, queue) for entity instances.
/// Each screen holds N EntityScreenItem rows that project entity fields onto the canvas.
/// </summary>
public class EntityScreen : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EntityTypeId { get; set; }
    public string Name { get; set; } = "";
    public string ScreenType { get; set; } = "Grid"; // Grid, Dots, Queue
    public int CanvasWidth { get; set; } = 800;
    public int CanvasHeight { get; set; } = 600;

    /// <summary>
    /// Background image as a <c>data:image/*;base64,…</c> URL, persisted by the back-end so the
    /// layout — background included — carries across devices. Null = plain grid. Capped
    /// (<see cref="EntityScreenBackground.MaxBytes"/>) and normalised to a known raster type on write.
    /// </summary>
    public string? BackgroundImageData { get; set; }

    /// <summary>
    /// Unix-ms stamp of the current background bytes, set where those bytes change so the
    /// version survives <c>ModifiedAt</c> being rewritten by a save that leaves the background alone.
    /// </summary>
    public long? BackgroundImageVersion { get; set; }

    /// <summary>
    /// Version of the background a client may be holding, or null when there is none.
    /// Falls back to the screen's timestamps when no version has been pinned yet.
    /// </summary>
    public long? BackgroundVersion => string.IsNullOrEmpty(BackgroundImageData)
        ? null
        : BackgroundImageVersion ?? EntityScreenBackground.VersionOf(CreatedAt, ModifiedAt);

    /// <summary>
    /// The screen changed but the background did not. Pins the background's version before the
    /// screen's own timestamp moves, so clients caching the bytes keep a valid version.
    /// </summary>
    public void MarkEdited(DateTime now)
    {
        // The version is pinned from the old timestamps before ModifiedAt moves. Without this,
        // BackgroundVersion would jump to the new time, and clients would see the unchanged bytes
        // as new.
        if (BackgroundImageVersion is null && !string.IsNullOrEmpty(BackgroundImageData))
            BackgroundImageVersion = EntityScreenBackground.VersionOf(CreatedAt, ModifiedAt);

        ModifiedAt = now;
    }

    public void SetBackground(string normalizedDataUrl, DateTime now)
    {
        BackgroundImageData = normalizedDataUrl;
        ModifiedAt = now;
        // The version equals the same instant as ModifiedAt; for example, 00:00:01 UTC on 1 Jan
        // 1970 gives 1000.
        BackgroundImageVersion = EntityScreenBackground.VersionOf(now, null);
    }

    public void RemoveBackground(DateTime now)
    {
        BackgroundImageData = null;
        // Clearing the version together with the data makes the next SetBackground the only source
        // of a new version.
        BackgroundImageVersion = null;
        ModifiedAt = now;
    }
    public string IconName { get; set; } = "layout-grid";
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public List<EntityScreenItem> Items { get; set; } = new();

    public static EntityScreen Create(
        string name, Guid entityTypeId, string screenType = "Grid",
        int canvasWidth = 800, int canvasHeight = 600, int sortOrder = 0,
        string iconName = "layout-grid", Guid? id = null)
    {
        return new EntityScreen
        {
            Id = id ?? Guid.NewGuid(),
            Name = name,
            EntityTypeId = entityTypeId,
            ScreenType = screenType,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            SortOrder = sortOrder,
            IconName = iconName,
            CreatedAt = DateTime.UtcNow,
        };
    }
}

/// <summary>
/// Canonical form of an <see cref="EntityScreen.BackgroundImageData"/> value — one persisted shape
/// however it arrived, so the cached read path can decode it without renormalising.
/// </summary>
public static class EntityScreenBackground
{
    /// <summary>
    /// Ceiling on a floor-plan background. One MEDIUMTEXT cell on an org-wide table; a 3 MB JPEG
    /// is ~4 MB of base64 and is the first thing to blow MySQL's max_allowed_packet.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// Types are matched regardless of case, and Parse returns the lower-case form, so "IMAGE/PNG"
    /// is stored as "image/png".
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedContentTypes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image/webp", "image/jpeg", "image/png",
        };

    private const string Prefix = "data:";
    private const string Base64Marker = ";base64,";

    /// <summary>
    /// Validates and splits a data URL into its content type and raw bytes. Domain rather than
    /// Api so every writer normalises the same way. Unknown types and oversize payloads fail
    /// rather than being dropped.
    /// </summary>
    public static (string ContentType, byte[] Data) Parse(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl))
            throw new DomainException("ENTITY_SCREEN_BACKGROUND_EMPTY", "The background image cannot be empty.");

        if (!dataUrl.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("ENTITY_SCREEN_BACKGROUND_INVALID", "The background image must be a data: URL.");

        var marker = dataUrl.IndexOf(Base64Marker, StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
            throw new DomainException("ENTITY_SCREEN_BACKGROUND_INVALID", "The background image must be base64-encoded.");

        // The content type is the text between "data:" and ";base64,", so
        // "data:image/png;base64,AAAA" yields "image/png".
        var contentType = dataUrl[Prefix.Length..marker].Trim();
        if (!AllowedContentTypes.Contains(contentType))
            throw new DomainException(
                "ENTITY_SCREEN_BACKGROUND_TYPE_UNSUPPORTED",
                "Floor-plan backgrounds must be WebP, JPEG or PNG.");

        byte[] data;
        try
        {
            data = Convert.FromBase64String(dataUrl[(marker + Base64Marker.Length)..]);
        }
        catch (FormatException)
        {
            throw new DomainException("ENTITY_SCREEN_BACKGROUND_INVALID", "The background image is not valid base64.");
        }

        // A payload such as an empty base64 part decodes to zero bytes and is reported as empty
        // rather than as invalid.
        if (data.Length == 0)
            throw new DomainException("ENTITY_SCREEN_BACKGROUND_EMPTY", "The background image cannot be empty.");

        // The limit applies to the decoded bytes, not the base64 text: 1 MiB of bytes comes to
        // about 1.33 MiB of base64 text.
        if (data.Length > MaxBytes)
            throw new DomainException(
                "ENTITY_SCREEN_BACKGROUND_TOO_LARGE",
                $"Floor-plan backgrounds must be {MaxBytes / 1024} KB or smaller.")
            {
                Details = new { maxKb = MaxBytes / 1024 }
            };

        return (contentType.ToLowerInvariant(), data);
    }

    public static string Normalize(string? dataUrl)
    {
        // This decodes and re-encodes the payload, so whitespace, letter case in the prefix and
        // type, and any parameters are replaced by one fixed shape.
        var (contentType, data) = Parse(dataUrl);
        return ToDataUrl(contentType, data);
    }

    public static string ToDataUrl(string contentType, byte[] data)
        => Prefix + contentType + Base64Marker + Convert.ToBase64String(data);

    /// <summary>
    /// Tolerant of the pre-normalisation shape: a bare base64 string with no content type, read
    /// as PNG. Returns false only when there is nothing usable — the caller decides what an
    /// absent blob means.
    /// </summary>
    public static bool TryDecode(string? stored, out string contentType, out byte[] data)
    {
        // These defaults are what the caller sees whenever the method returns false.
        contentType = "application/octet-stream";
        data = Array.Empty<byte>();

        if (string.IsNullOrWhiteSpace(stored))
            return false;

        string base64;
        if (stored.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            var marker = stored.IndexOf(Base64Marker, StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
                return false;

            var declared = stored[Prefix.Length..marker].Trim();
            // A data URL with an empty declared type keeps the octet-stream default. Unlike Parse,
            // any declared type is accepted here.
            if (declared.Length > 0)
                contentType = declared.ToLowerInvariant();

            base64 = stored[(marker + Base64Marker.Length)..];
        }
        else
        {
            // Stored values without the "data:" prefix are treated as bare base64 PNG.
            contentType = "image/png";
            base64 = stored;
        }

        try
        {
            data = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            data = Array.Empty<byte>();
            return false;
        }

        // Valid base64 that decodes to zero bytes still counts as nothing usable.
        return data.Length > 0;
    }

    /// <summary>
    /// Unix milliseconds of <paramref name="modifiedAt"/>, or of <paramref name="createdAt"/>
    /// when there is no modification time; used as the cached copy's version.
    /// </summary>
    public static long VersionOf(DateTime createdAt, DateTime? modifiedAt)
        => ((modifiedAt ?? createdAt).Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
}

public class EntityScreenItem : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ScreenId { get; set; }
    public Guid EntityInstanceId { get; set; }
    public int SortOrder { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Width, Height and the X/Y position are stored as doubles, with no check against the canvas
    /// size.
    /// </summary>
    public double Width { get; set; } = 12;
    public double Height { get; set; } = 10;
    public int BorderRadius { get; set; } = 8;
    public string? DisplayText { get; set; }

    public static EntityScreenItem Create(
        Guid screenId, Guid entityInstanceId,
        double x = 0, double y = 0,
        double width = 12, double height = 10,
        int borderRadius = 8,
        string? displayText = null,
        int sortOrder = 0,
        Guid? id = null)
    {
        return new EntityScreenItem
        {
            Id = id ?? Guid.NewGuid(),
            ScreenId = screenId,
            EntityInstanceId = entityInstanceId,
            SortOrder = sortOrder,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            BorderRadius = borderRadius,
            DisplayText = displayText,
        };
    }
}
