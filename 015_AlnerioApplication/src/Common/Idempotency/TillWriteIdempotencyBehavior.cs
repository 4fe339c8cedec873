using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Idempotency;

/// <summary>
/// Idempotent till writes. A till request carries a key chosen once per intended action
/// (<c>IdempotencyKey</c>): a retry is the same press again, and must answer with the booked
/// result rather than booking a second one. Claim the key, then complete it with the written
/// document's id in the same transaction that wrote the document; a repeat of the same request
/// replays that document, a repeat with a different payload answers
/// <see cref="IdempotencyKeyReused"/>. No key at all is an ordinary, non-retryable press: no
/// claim, no replay, as before. The claim sits OUTSIDE the transaction so a lost race is an
/// exception that commits nothing.
/// </summary>
public sealed class TillWriteIdempotencyBehavior<TRequest, TResponse>(
    IServiceProvider services, ILogger<TillWriteIdempotencyBehavior<TRequest, TResponse>> logger) : IPipelineBehavior<TRequest, TResponse>
{
    /// <summary>
    /// Order matters: look up, claim, run the handler, then save again. The second save commits the
    /// claim's ResultId alongside whatever the handler left tracked on the same context.
    /// </summary>
    public async Task<TResponse> Handle(
        TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // A null or empty key skips everything below, so the request runs once with no claim and
        // no replay.
        if (request is not ITillWriteCommand { IdempotencyKey: { Length: > 0 } key })
            return await next();

        var db = services.GetRequiredService<ITenantDbContext>();
        var scope = request.GetType().Name;
        var hash = RequestHash(request);
        // A key claimed by one user replays only for that same user.
        var actor = services.GetRequiredService<ICurrentTenantService>().UserId;

        // An already booked key is answered before anything is added to the context, so a retry
        // writes nothing.
        var booked = await FindAsync(db, key, ct);
        if (booked is not null) return await ReplayAsync(booked, scope, hash, actor, ct);

        var claimed = TillWriteKey.Create(key, scope, actor, hash, Guid.Empty, DateTime.UtcNow);
        db.TillWriteKeys.Add(claimed);
        try
        {
            // This save commits the claim on its own. A duplicate key fails here, before the
            // handler has run.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Two requests with one key, both past the find: the unique index lets one
            // insert through — this one lost, and the winner's transaction committed.
            var raced = await FindAsync(db, key, ct);
            // The failure was not the key race, because no row with this key exists, so the
            // original exception propagates.
            if (raced is null) throw;
            return await ReplayAsync(raced, scope, hash, actor, ct);
        }

        // The handler's TillWriteKeys.Claim binds the written document to this claim.
        var tillWriteKeys = services.GetRequiredService<TillWriteKeys>();
        tillWriteKeys.Push(key, scope, actor, hash, claimed);
        TResponse response;
        try { response = await next(); }
        finally { tillWriteKeys.Pop(); }
        // The claim is still tracked on this context. The handler is expected to set ResultId on
        // it before returning.
        var claim = db.TillWriteKeys.Local.Single(k => k.Key == key);
        // An unset ResultId would leave a claim that no later retry could replay, so the request
        // fails rather than saving it.
        if (claim.ResultId == Guid.Empty)
            throw new InvalidOperationException(
                $"{scope} carries an idempotency key but its handler did not record the written document.");
        await db.SaveChangesAsync(ct);
        return response;
    }

    /// <summary>A repeat answers with what the first attempt booked, committed in its own transaction.</summary>
    private async Task<TResponse> ReplayAsync(TillWriteKey booked, string scope, string hash, Guid actor, CancellationToken ct)
    {
        // Scope, payload hash and actor must all match. For example, a key booked for one request
        // type and then sent with another answers IdempotencyKeyReused.
        if (booked.Scope != scope || booked.RequestHash != hash || booked.ActorUserId != actor)
        {
            logger.LogWarning("Till write key reused for a different request ({BookedScope} → {Scope})", booked.Scope, scope);
            throw new ConflictException(IdempotencyKeyReused.Code,
                    "This request key was already used for another till action. Nothing was booked twice — check the ticket before trying again.")
                { Details = new { resultId = booked.ResultId, documentNumber = (string?)null, area = IdempotencyKeyReused.Areas.Till } };
        }

        logger.LogInformation("Repeated {Scope} (key already booked) — answering the booked result {ResultId}, nothing booked again",
            scope, booked.ResultId);
        // Each TResponse needs its own ITillWriteReplay registration to rebuild the answer from
        // the booked document id.
        return await services.GetRequiredService<ITillWriteReplay<TResponse>>().ReplayAsync(booked.ResultId, ct);
    }

    /// <summary>
    /// The lookup is not tracked, so a row found here never enters the change tracker alongside the
    /// new claim.
    /// </summary>
    private static Task<TillWriteKey?> FindAsync(ITenantDbContext db, string key, CancellationToken ct) =>
        db.TillWriteKeys.AsNoTracking().FirstOrDefaultAsync(k => k.Key == key, ct);

    /// <summary>The payload a key stands for — compared on a retried key, never taken at its word.
    /// The key itself is not part of what the operator typed (it is minted and stamped by the
    /// client), so it is left out: a retry must hash like the original.</summary>
    internal static string RequestHash(TRequest request)
    {
        // Serialized as the runtime type, so properties of the concrete request are hashed too,
        // not only those of TRequest.
        var json = JsonSerializer.SerializeToNode(request, request.GetType(), HashOptions);
        // The key is removed only when the request serializes to a JSON object.
        if (json is JsonObject obj) obj.Remove(nameof(ITillWriteCommand.IdempotencyKey));
        // A null node hashes as the text "null". The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json?.ToJsonString(HashOptions) ?? "null")));
    }

    private static readonly JsonSerializerOptions HashOptions = new() { WriteIndented = false };
}
