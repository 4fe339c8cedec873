namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Wire contract for <c>IDEMPOTENCY_KEY_REUSED</c>: an incoming write carried an existing request
/// key with a different payload. The handler responds 409 with a
/// <c>{ resultId, documentNumber, area }</c> envelope; the client turns it into a named alert.
/// </summary>
public static class IdempotencyKeyReused
{
    public const string Code = "IDEMPOTENCY_KEY_REUSED";

    /// <summary>Supplier document claims answer <see cref="Supplier"/>; till writes the rest.</summary>
    public static class Areas
    {
        public const string Supplier = "supplier";
        public const string Till = "till";
        public const string Daily = "daily";
        public const string Stock = "stock";
    }

    /// <summary>One place for the reused-key conflict shape — Details { resultId, documentNumber, area }.</summary>
    public static ConflictException For(string what, Guid documentId, string? documentNumber, string area) =>
        new(Code, documentNumber is null
            ? $"This request key was already used for another {what}. That {what} is booked — open it and check it before booking again."
            : $"This request key was already used for {what} {documentNumber}. It is booked — open it and check it before booking again.")
        { Details = new { resultId = documentId, documentNumber, area } };
}
