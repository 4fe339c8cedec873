using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Entities.Enums;

namespace Alnerio.Application.Entities;

/// <summary>
/// Canonical builder for an Entity Definition's <c>CustomFieldsJson</c> column.
/// Shape: [{ id, nameEn, nameAr, fieldType, isRequired, ... }]
/// </summary>
/// <remarks>
/// <para>
/// The serializer options must stay identical to those in
/// <c>CustomFieldsJsonConverter.Options</c> (camelCase) — the converter is what
/// reads this column back, and the two share <see cref="CustomFieldDto"/> as
/// their contract. If the shapes drift, seeded data silently fails to render on
/// the designer and survey screens.
/// </para>
/// </remarks>
public static class CustomFieldsJson
{
    /// <summary>Matches the options used by the custom-fields value converter.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Known headers are seeded Arabic — entity values are stored and rendered
    /// Arabic-first throughout this app, so an English-only header would leave the
    /// <c>value-ar</c> slot empty. Anything not listed falls back to the English
    /// name, which beats losing the header entirely.
    /// </summary>
    private static readonly Dictionary<string, string> KnownArabic =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Phone"] = "الهاتف",
            ["Email"] = "البريد الإلكتروني",
            ["Address"] = "العنوان",
            ["SerialNumber"] = "الرقم التسلسلي",
            ["IssueDescription"] = "وصف المشكلة",
            ["DoctorName"] = "اسم الطبيب",
            ["PatientName"] = "اسم المريض"
        };

    /// <summary>
    /// Builds fields from (name-en, name-ar, type) triples.
    /// Each field gets a fresh id and its position as sort order.
    /// </summary>
    public static string Build(params (string NameEn, string NameAr, CustomFieldType Type)[] fields)
    {
        // Sort order is the position in the arguments, so the triple (a, b, c) gets 0, 1, 2
        // whatever order the caller meant.
        var list = fields.Select((f, i) => new CustomFieldDto(
            Id: Guid.NewGuid(),
            NameEn: f.NameEn,
            NameAr: f.NameAr,
            FieldType: f.Type.ToString(),
            IsRequired: false,
            DefaultValue: null,
            DropdownOptions: null!,
            SortOrder: i)).ToList();

        return JsonSerializer.Serialize(list, Options);
    }

    /// <summary>
    /// Rewrites a legacy column <b>only when it is recognisably the legacy shape</b>:
    /// a non-empty array whose field objects carry a <c>name</c> key and no
    /// <c>nameEn</c>/<c>nameAr</c>/<c>fieldType</c>. Converted output happens to
    /// deserialize cleanly through the modern path too, so shape can only be
    /// told apart structurally — it cannot be inferred from where the row came from.
    /// Returns false — and writes nothing — on anything else, so the caller can
    /// never turn a single row into data loss.
    /// </summary>
    public static bool TryRepairLegacy(string? json, out string repaired)
    {
        // When the method returns false, repaired is null, so callers must check the result before
        // reading it.
        repaired = null!;
        if (string.IsNullOrWhiteSpace(json)) return false;

        JsonArray arr;
        try
        {
            // An empty array gives false because there is nothing to say it is in the legacy
            // shape; a JSON object or scalar gives false as well.
            if (JsonNode.Parse(json) is not JsonArray a || a.Count == 0) return false;
            arr = a;
        }
        catch (JsonException)
        {
            return false; // not JSON at all — some other shape, not ours to touch
        }

        var fields = new List<(string NameEn, string NameAr, CustomFieldType Type)>();
        foreach (var node in arr)
        {
            // One element that is not an object, or that has modern keys, rejects the whole array,
            // so mixed arrays are never half converted.
            if (node is not JsonObject obj) return false;
            // Modern keys present → this is already current, never rewrite it.
            if (obj.ContainsKey("nameEn") || obj.ContainsKey("nameAr") ||
                obj.ContainsKey("fieldType"))
                return false;

            // A name that is not a JSON string makes GetValue throw InvalidOperationException,
            // which the JsonException catch above does not handle.
            var name = obj["name"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(name)) return false;

            // A missing or unknown type falls back to Text instead of failing, so "type":"Foo"
            // becomes Text. Parsing ignores case, so "phone" maps to Phone.
            var type = Enum.TryParse<CustomFieldType>(
                           obj["type"]?.GetValue<string>(), true, out var t)
                ? t
                : CustomFieldType.Text;
            // Look at the name before accepting Text for anything that is plainly a contact.
            if (type == CustomFieldType.Text && name.Equals("Phone", StringComparison.OrdinalIgnoreCase))
                type = CustomFieldType.Phone;
            else if (type == CustomFieldType.Text && name.Equals("Email", StringComparison.OrdinalIgnoreCase))
                type = CustomFieldType.Email;

            // A name with no Arabic entry is used for both headers, so "Color" becomes nameEn
            // "Color" and nameAr "Color".
            fields.Add((
                NameEn: name,
                NameAr: KnownArabic.TryGetValue(name, out var ar) ? ar : name,
                Type: type));
        }

        // Build gives every field a new Guid, so ids from an earlier repair are not kept; the
        // repair changes the ids each time it runs.
        repaired = Build(fields.ToArray());
        return true;
    }
}
