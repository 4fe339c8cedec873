/*
 * Stores a product's picture as raw bytes with its content type, and converts between that form
 * and base64 data: URLs. ProductImageData.Parse splits a data URL into type and bytes, Validate
 * enforces the allowed types, a non-empty body and a 512 KB ceiling, and ToDataUrl rebuilds the
 * URL. ProductImage runs Validate in both Create and Replace, so both paths apply the same checks.
 * Create starts Version at 1, and Replace adds one and restamps UpdatedAt in UTC.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Entities;

public class ProductImage : ITenantScoped
{
    public Guid ProductId { get; set; }
    public Guid TenantId { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public byte[] Data { get; set; } = [];
    public int Version { get; set; }
    public DateTime UpdatedAt { get; set; }

    private ProductImage() { } // EF Core

    public static ProductImage Create(Guid tenantId, Guid productId, string contentType, byte[] data)
    {
        // Validation runs before the object is built, so an unsupported type, empty data or
        // oversized data throws a DomainException and no image is created.
        ProductImageData.Validate(contentType, data);
        return new ProductImage
        {
            ProductId = productId,
            TenantId = tenantId,
            ContentType = contentType,
            Data = data,
            Version = 1,
            UpdatedAt = DateTime.UtcNow,
        };
    }

    // Replacing the image bumps the version, so a copy made from the old bytes can be told apart.
    public void Replace(string contentType, byte[] data)
    {
        ProductImageData.Validate(contentType, data);
        ContentType = contentType;
        Data = data;
        Version++;
        UpdatedAt = DateTime.UtcNow;
    }

    public string ToDataUrl() => ProductImageData.ToDataUrl(ContentType, Data);
}

/// <summary>
/// Holds the shared rules and conversions for image payloads, used by ProductImage and callable
/// directly on incoming data URLs.
/// </summary>
public static class ProductImageData
{
    /// <summary>
    /// The largest image accepted, in bytes. Compress on the client; the server holds this line regardless.
    /// </summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>
    /// The set is case-insensitive, so 'image/PNG' passes Validate. Parse lowercases the type it
    /// returns, but Create and Replace store the type as given.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedContentTypes = new HashSet<string>(
        ["image/webp", "image/jpeg", "image/png"],
        StringComparer.OrdinalIgnoreCase);

    public static (string ContentType, byte[] Data) Parse(string dataUrl)
    {
        // Null, empty or whitespace-only input is reported as empty rather than invalid.
        if (string.IsNullOrWhiteSpace(dataUrl))
        {
            throw new DomainException("PRODUCT_IMAGE_EMPTY", "Product image data cannot be empty.");
        }

        const string prefix = "data:";
        const string base64Marker = ";base64,";

        if (!dataUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("PRODUCT_IMAGE_INVALID", "Product image must be a data: URL.");
        }

        // Uses the first occurrence of the marker. Only base64 payloads are accepted, never plain
        // or percent-encoded data.
        var markerIndex = dataUrl.IndexOf(base64Marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            throw new DomainException("PRODUCT_IMAGE_INVALID", "Product image must be base64-encoded.");
        }

        // For 'data:image/png;base64,AAAA' this gives the type 'image/png' and the encoded text
        // 'AAAA'. Any extra parameter such as ';charset=x' stays in the type and later fails the
        // allowed-type check.
        var contentType = dataUrl[prefix.Length..markerIndex].Trim();
        var encoded = dataUrl[(markerIndex + base64Marker.Length)..];

        byte[] data;
        try
        {
            // Bad characters or a bad length raise FormatException, which is rewrapped so callers
            // only ever see a DomainException.
            data = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            throw new DomainException("PRODUCT_IMAGE_INVALID", "Product image is not valid base64.");
        }

        // The size limit is applied to the decoded bytes, not to the longer base64 text.
        Validate(contentType, data);
        return (contentType.ToLowerInvariant(), data);
    }

    public static void Validate(string contentType, byte[] data)
    {
        if (!AllowedContentTypes.Contains(contentType))
        {
            throw new DomainException("PRODUCT_IMAGE_TYPE_UNSUPPORTED", "Product images must be WebP, JPEG or PNG.");
        }

        // The type is checked first, so empty data with a bad type reports the type error.
        if (data.Length == 0)
        {
            throw new DomainException("PRODUCT_IMAGE_EMPTY", "Product image data cannot be empty.");
        }

        // Exactly MaxBytes (524,288 bytes) is still accepted; one byte more is rejected.
        if (data.Length > MaxBytes)
        {
            // Details reports the limit in bytes; the message gives it in KB.
            throw new DomainException("PRODUCT_IMAGE_TOO_LARGE", $"Product images must be {MaxBytes / 1024} KB or smaller.")
            {
                Details = new { MaxBytes }
            };
        }
    }

    /// <summary>
    /// Does no validation: the content type and bytes are emitted exactly as given.
    /// </summary>
    public static string ToDataUrl(string contentType, byte[] data) =>
        $"data:{contentType};base64,{Convert.ToBase64String(data)}";
}
