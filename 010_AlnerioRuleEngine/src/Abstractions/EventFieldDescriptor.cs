using System.Collections.Generic;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Describes a single addressable field on an <see cref="Alnerio.Domain.Common.IRuleEvent"/>
/// payload for authoring clients — the visual rule builder's field picker and the Arabic
/// one-liner's field-name resolver.
///
/// This is an authoring contract only, intentionally separate from
/// <see cref="Evaluation.PropertyTypeIndex"/>: the property index drives compile-time
/// operator validation and carries no display names or self-service filter, so widening
/// it would be the wrong abstraction. Clients consume this descriptor; the engine's
/// validation and Arabic resolution both read the SAME descriptor list, which is how
/// the descriptor stays the single source of truth instead of hand-added variants
/// drifting from what the evaluator can actually resolve.
/// </summary>
/// <param name="FieldPath">The dotted JSON path the rule DSL addresses the field by,
/// e.g. <c>"locationType"</c>.</param>
/// <param name="DisplayNameAr">The Arabic label the builder and one-liner use to refer
/// to the field, e.g. <c>"نوع الموقع"</c>.</param>
/// <param name="DisplayNameEn">The English label, e.g. <c>"Location type"</c>.</param>
/// <param name="FieldType">The value type the field holds, as <see cref="EventFieldType"/>
/// (<c>"string" | "number" | "boolean" | "enum"</c> once serialized).</param>
/// <param name="IsLegacy">True only on the engine's own derived convenience fields:
/// flat aliases that duplicate a typed envelope field the canonical <c>inspection.*</c>
/// path already addresses directly. Authors should prefer the canonical path; every
/// engine-owned <see cref="Evaluation.DerivedEventFields"/> entry carries this flag.</param>
/// <param name="IsDerived">True for a field the producing service never emits and only
/// <see cref="Evaluation.DerivedEventFields"/> enriches onto the payload — the marker
/// clients read to render a field as free-typed-value-capable (see <see cref="Options"/>).</param>
/// <param name="Options">The exact value enumeration the field's quoted form carries —
/// present for <see cref="EventFieldType.Enum"/> fields the engine can enumerate on
/// its own (e.g. the derived <c>outcome*</c> booleans). Non-null <i>and</i>
/// <see cref="IsDerived"/> is the engine's "free typed value allowed" signal to
/// authoring clients: such a field has no fixed producing service to enumerate, but
/// the engine stamps exactly these options. Null for every field the producing service
/// itself owns; clients fall back to the static free-value-field fallback list only
/// when this is null and <see cref="IsDerived"/> is true.</param>
public record EventFieldDescriptor(
    string FieldPath,
    string DisplayNameAr,
    string DisplayNameEn,
    EventFieldType FieldType,
    bool IsLegacy = false,
    bool IsDerived = false,
    IReadOnlyList<string>? Options = null);
