namespace Alnerio.Application.Common.Patch;

/// <summary>
/// Tri-state presence wrapper for PATCH properties.
/// <para>
/// Semantics:
/// </para>
/// <list type="bullet">
///   <item><description><b>Absent</b> (“key was not sent”): <c>HasValue == false</c>  →  leave
///     the entity property <i>unchanged</i>.</description></item>
///   <item><description><b>Null</b> (“key: null was sent”): only valid for
///     nullable-typed targets (e.g. <c>Patch&lt;string?&gt;</c>).
///     <c>HasValue == true</c> and <c>Value == null</c> mean clear the property.</description></item>
///   <item><description><b>Value</b>: <c>HasValue == true</c> and a non-null <c>Value</c>.</description></item>
/// </list>
/// <para>
/// For value types with no meaningful null (e.g. <c>Patch&lt;decimal&gt;</c>), declare the
/// property type as <c>Patch&lt;decimal?&gt;</c> so presence and null are independently
/// observable.
/// </para>
/// <para>
/// Apply with <c>if (cmd.Field.HasValue) entity.Apply(cmd.Field.Value)</c> — never
/// <c>cmd.Field.Value ?? current</c>, which cannot distinguish explicit-null from absent.
/// <c>Patch&lt;T&gt;</c> is a struct; the <c>default</c> instance is equivalent to
/// <c>Absent</c>, so omitting the property on a record command means “unchanged”
/// without any explicit construction.
/// </para>
/// </summary>
public readonly struct Patch<T>
{
    /// <summary>
    /// <c>true</c> when the client sent the field explicitly (whether as a
    /// non-null value or as JSON <c>null</c>). <c>false</c> means the field was
    /// absent from the request and must be interpreted as “unchanged”.
    /// </summary>
    public bool HasValue { get; }

    /// <summary>
    /// The supplied value. Only meaningful when <see cref="HasValue"/> is
    /// <c>true</c>; for <c>Patch&lt;string?&gt;</c> a <c>null</c> value means
    /// “clear the field”; for non-nullable value types the value is always
    /// present when <see cref="HasValue"/> is <c>true</c>.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// Creates a <see cref="Patch{T}"/> that carries a wire value (or an
    /// explicit null when <typeparamref name="T"/> is nullable).
    /// </summary>
    /// <param name="value">
    /// The field value as sent on the wire. For explicit-null semantics on a
    /// nullable target, pass <c>null</c>; the resulting instance has
    /// <see cref="HasValue"/> <c>== true</c> and <see cref="Value"/>
    /// <c>== null</c>.
    /// </param>
    public Patch(T value)
    {
        // Set even when value is null, so an explicit JSON null stays distinguishable from an
        // omitted key; only the parameterless default leaves this false.
        HasValue = true;
        // No validation here: a null passed for a non-nullable reference T is stored as is, and
        // callers must reject it themselves.
        Value = value;
    }

    /// <summary>
    /// A <see cref="Patch{T}"/> in its <i>Unchanged</i> state.
    /// Equivalent to <c>new Patch&lt;T&gt;()</c> / <c>default(Patch&lt;T&gt;)</c>;
    /// exposed here for explicit intent at call sites that would otherwise
    /// reach for the parameterless constructor or rely on the implicit
    /// default value.
    /// </summary>
    public static Patch<T> Unchanged => default;

    /// <summary>
    /// Convenience accessor. Semantically identical to reading the two
    /// properties directly.
    /// </summary>
    /// <param name="value">
    /// The supplied value when the field was present, otherwise
    /// <c>default(T)</c>. <c>value</c> is nullable only when
    /// <typeparamref name="T"/> is — for <c>Patch&lt;decimal?&gt;</c> it
    /// will be populated; for <c>Patch&lt;decimal&gt;</c> it will be
    /// <c>0</c> on the absent path.
    /// </param>
    /// <returns>
    /// <c>true</c> when the field was sent explicitly (value-or-null);
    /// <c>false</c> when the client omitted the field
    /// (leave-unchanged semantics).
    /// </returns>
    public bool TryGet(out T value)
    {
        // On the absent path Value is default(T), so the out value is 0 or null and must not be
        // used without the returned flag.
        value = Value;
        // Returning HasValue rather than testing value for null keeps explicit-null distinct from
        // absent.
        return HasValue;
    }
}
