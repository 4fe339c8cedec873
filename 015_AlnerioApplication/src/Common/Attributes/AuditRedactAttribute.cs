using Alnerio.Mediation;

namespace Alnerio.Application.Common.Attributes;

/// <summary>
/// Marks a credential-bearing property whose value the audit envelope
/// replaces before anything downstream serializes the request.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class AuditRedactAttribute : Attribute
{
    /// <summary>
    /// The placeholder substituted in the redacted copy.
    /// </summary>
    public string Replacement { get; }

    /// <summary>
    /// Used when no replacement is given; one placeholder per property, since AllowMultiple is
    /// false and subclasses do not inherit it.
    /// </summary>
    public AuditRedactAttribute(string replacement = "***REDACTED***")
    {
        Replacement = replacement;
    }
}
