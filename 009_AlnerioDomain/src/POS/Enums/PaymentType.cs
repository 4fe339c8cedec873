namespace Alnerio.Domain.POS.Enums;

/// <summary>
/// Well-known payment categories. A tenant's payment types classify under one
/// of these, so more payment methods can be added without a schema change.
/// </summary>
public enum PaymentType
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Cash = 0,
    Electronic = 1,
    Credit = 2,
}
