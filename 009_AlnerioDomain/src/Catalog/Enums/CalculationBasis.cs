namespace Alnerio.Domain.Catalog.Enums;

/// <summary>
/// What a calculation's percentage or rate is applied to.
/// </summary>
public enum CalculationBasis
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    OnSubtotal = 0,
    OnItemPrice = 1,
    OnPreviousCalculation = 2,
}
