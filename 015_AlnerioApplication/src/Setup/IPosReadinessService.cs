/*
 * Two readiness evaluations, both returning a PosReadinessDto, each with an optional cancellation
 * token.
 */
namespace Alnerio.Application.Setup;

public interface IPosReadinessService
{
    Task<PosReadinessDto> EvaluateAsync(CancellationToken ct = default);
    Task<PosReadinessDto> EvaluateRequiredAsync(CancellationToken ct = default);
}
