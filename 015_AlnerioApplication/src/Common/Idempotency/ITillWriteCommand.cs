namespace Alnerio.Application.Common.Idempotency;

/// <summary>
/// A till write that may carry an idempotency key; a retry with the same key replays the booked
/// result (TillWriteIdempotencyBehavior).
/// </summary>
public interface ITillWriteCommand
{
    string? IdempotencyKey { get; }
}

/// <summary>Rebuilds the answer of a booked till write from the document it wrote.</summary>
public interface ITillWriteReplay<TResponse>
{
    Task<TResponse> ReplayAsync(Guid resultId, CancellationToken ct);
}
