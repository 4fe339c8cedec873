using System.Security.Cryptography;
using System.Text;
using Alnerio.Application.Identity.Services;

namespace Alnerio.Infrastructure.Identity;

/// <summary>
/// In-process holder of each tenant's single active terminal-pairing PIN (see
/// <see cref="ITerminalPairingPinService"/> for lifetime, gating and rate-limit semantics). As a singleton
/// it serves every client of a tenant over one shared slot, so the active PIN — and its expiry and
/// pause — is visible to all of them at once; the slot is not per-client (the per-client tracking is the
/// rate-limit's, not the PIN's).
///
/// Consuming is atomic: the match test, expiry check AND the clear of the slot all run under one lock
/// acquisition, so a successful pair is exclusive across concurrent clients — the very request that
/// consumes the PIN is the one that retires it, and there is no window in which a second request could
/// pair too.
///
/// A multi-replica host would put this state out of process; nothing here needs that until the host
/// actually scales out.
/// </summary>
public sealed class TerminalPairingPinService : ITerminalPairingPinService
{
    /// <summary>PIN lifetime.</summary>
    private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long bad verifications are remembered.
    /// </summary>
    public static readonly TimeSpan FailureWindow = TerminalPairingPinLimits.FailureWindow;

    /// <summary>
    /// How long verification is paused once the limit is hit.
    /// </summary>
    public static readonly TimeSpan PauseFor = TerminalPairingPinLimits.PauseFor;

    /// <summary>
    /// Bad verifications from one client tolerated in <see cref="FailureWindow"/> before that client is
    /// paused.
    /// </summary>
    public const int MaxFailedAttempts = 5;

    /// <summary>
    /// The bucket for callers whose address can't be recovered. They share this bucket rather than go
    /// unlimited.
    /// </summary>
    private const string UnknownClient = "?";

    private readonly TimeProvider _clock;
    private readonly Dictionary<Guid, TenantState> _tenants;

    /// <summary>
    /// Guards the state of all tenants.
    /// </summary>
    private readonly Lock _gate;

    public TerminalPairingPinService(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _tenants = [];
        _gate = new Lock();
    }

    /// <summary>
    /// Read once per call, outside the lock, so every check within one call uses the same instant.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    private TenantState State(Guid tenantId)
        => _tenants.TryGetValue(tenantId, out var state) ? state : _tenants[tenantId] = new TenantState();

    /// <summary>
    /// The client key to track attempts and pauses against — the trimmed address, or the shared
    /// <see cref="UnknownClient"/> bucket when it can't be recovered.
    /// </summary>
    /// <param name="clientIp">The connection's remote address; may be null or blank.</param>
    /// <returns>The normalised key.</returns>
    private static string ClientKey(string? clientIp)
        => string.IsNullOrWhiteSpace(clientIp) ? UnknownClient : clientIp.Trim();

    public TerminalPairingPin GetOrRotate(Guid tenantId)
    {
        var now = Now;
        lock (_gate)
        {
            var state = State(tenantId);
            // The pause check keeps a PIN alive past ExpiresAt while the tenant is paused, even
            // though Attempt would reject it as expired during that time.
            if (state.Slot is { } slot && (slot.Pin.ExpiresAt > now || IsPaused(state, now)))
            {
                // Still live. Within the window this is the SAME pin — a second terminal switching into
                // pairing mid-handshake must see the number already on the screen, or it can't complete.
                // A pause out-lives its lifetime for the same reason: an operator recovering from a
                // failure window must be showing the number the paused terminal verifies against, not
                // discovering a silent expiry mid-pause.
                return slot.Pin;
            }

            // No slot, or it has lapsed while nobody was looking. Minting on the read path is deliberate:
            // it means no startup wiring has to exist for the screen to have something to show.
            var rotated = new Slot(Generate(now));
            // Rotation replaces the slot outright, so any PIN previously shown becomes
            // unverifiable at once.
            state.Slot = rotated;
            return rotated.Pin;
        }
    }

    public bool TryConsume(Guid tenantId, string? pin)
        => Attempt(tenantId, pin).Outcome == PairingPinOutcome.Accepted;

    public int TenantPausedSeconds(Guid tenantId)
    {
        var now = Now;
        lock (_gate)
        {
            var state = State(tenantId);
            // PausedUntil is non-null here because IsPaused only returns true when it holds a
            // value.
            return IsPaused(state, now) ? SecondsLeft(state.PausedUntil!.Value, now) : 0;
        }
    }

    public int PausedClientCount(Guid tenantId)
    {
        var now = Now;
        lock (_gate)
        {
            // Expired entries still sit in the dictionary until their client returns, so this
            // filters by time instead of using the raw count.
            return State(tenantId).ClientPausedUntil.Count(p => p.Value > now);
        }
    }

    public void Resume(Guid tenantId)
    {
        lock (_gate)
        {
            var state = State(tenantId);
            // Resume clears pauses and miss counts but leaves the slot untouched, so the PIN
            // currently shown remains the one to enter.
            state.PausedUntil = null;
            state.Misses.Clear();
            state.ClientMisses.Clear();
            state.ClientPausedUntil.Clear();
        }
    }

    public PairingPinResult Attempt(Guid tenantId, string? pin, string? clientIp = null)
    {
        var now = Now;
        var client = ClientKey(clientIp);
        lock (_gate)
        {
            var state = State(tenantId);

            // The tenant-wide pause is checked first, so a paused tenant reports Tenant scope even
            // when the client is also paused, and no miss is recorded while paused.
            if (IsPaused(state, now))
            {
                return Paused(state.PausedUntil!.Value, now, PairingPauseScope.Tenant, started: false);
            }
            if (state.ClientPausedUntil.TryGetValue(client, out var clientPausedUntil))
            {
                if (clientPausedUntil > now)
                {
                    return Paused(clientPausedUntil, now, PairingPauseScope.Client, started: false);
                }
                // An expired client pause is removed here rather than on a timer, so
                // ClientPausedUntil only shrinks when that client returns or Resume runs.
                state.ClientPausedUntil.Remove(client);
            }

            // Match, expiry check and the clear of the slot all under this one lock, so consuming is
            // atomic — there is no window in which two concurrent requests could both have pinned to
            // the same successful attempt, and therefore no way for a successful pairing to have bound
            // a terminal device twice.
            var slot = state.Slot;
            if (!string.IsNullOrWhiteSpace(pin)
                && slot is { } active
                && active.Pin.ExpiresAt > now
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(active.Pin.Pin),
                    Encoding.UTF8.GetBytes(pin)))
            {
                state.Slot = null;
                // A success forgets only this client's misses; tenant-wide Misses are kept, so
                // misses from other clients still count toward a tenant pause.
                state.ClientMisses.Remove(client);
                return new PairingPinResult(PairingPinOutcome.Accepted, active.Pin, PauseStarted: false, RetryAfterSeconds: 0, PausedFor: PairingPauseScope.Tenant);
            }

            // A miss — wrong pin, no live pin, or a blank one. Count it against this client, always
            // (recording what it supplied, pin or no pin, so a run of blank entries trips the limit
            // just like a run of wrong ones), and against every client together. An unrecoverable
            // address is counted as the single shared "?" client rather than left uncounted, so the
            // per-client limit cannot be switched off by losing the address.
            while (state.Misses.Count > 0 && now - state.Misses.Peek().At > FailureWindow)
            {
                state.Misses.Dequeue();
            }
            // A blank or missing pin is recorded as a miss just like a wrong one.
            state.Misses.Enqueue((now, client));

            if (!state.ClientMisses.TryGetValue(client, out var clientMisses))
            {
                state.ClientMisses[client] = clientMisses = [];
            }
            // Each client's queue is trimmed lazily, only when that client misses again; stale
            // entries for silent clients stay in the dictionary until Resume or a tenant-wide
            // pause clears it.
            while (clientMisses.Count > 0 && now - clientMisses.Peek() > FailureWindow)
            {
                clientMisses.Dequeue();
            }
            clientMisses.Enqueue(now);

            // Escalate when enough failures have come from more than one client. A single bad client is
            // contained by its own pause below; a coordinated probe is deliberately necessary so one
            // confused caller cannot bolt the register away from everyone.
            var distinctClients = state.Misses.Select(m => m.Client).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // The threshold is twice the per-client limit, so with MaxFailedAttempts at 5 the
            // tenant pauses only on the tenth miss in the window, and only if at least two
            // distinct client keys appear among those misses.
            if (state.Misses.Count >= 2 * MaxFailedAttempts && distinctClients >= 2)
            {
                // Both miss logs are cleared so the pause starts a fresh count; without this, the
                // first miss after the pause lapses would immediately re-trip the tenant-wide
                // limit.
                state.Misses.Clear();
                state.ClientMisses.Clear();
                state.PausedUntil = now + PauseFor;
                // A pause must not outlast the PIN: keep it valid for a full lifetime after the pause ends.
                if (state.Slot is { } current && current.Pin.ExpiresAt < state.PausedUntil.Value + PinLifetime)
                {
                    current.Pin = current.Pin with { ExpiresAt = state.PausedUntil.Value + PinLifetime };
                }
                return Paused(state.PausedUntil.Value, now, PairingPauseScope.Tenant, started: true);
            }

            // This check runs after the tenant-wide one, so an attempt that trips both reports
            // only the tenant pause. The client's queue is cleared so the pause starts a fresh
            // count.
            if (clientMisses.Count >= MaxFailedAttempts)
            {
                clientMisses.Clear();
                var until = now + PauseFor;
                state.ClientPausedUntil[client] = until;
                return Paused(until, now, PairingPauseScope.Client, started: true);
            }

            return new PairingPinResult(PairingPinOutcome.Rejected, null, PauseStarted: false, RetryAfterSeconds: 0, PausedFor: PairingPauseScope.Tenant);
        }
    }

    /// <inheritdoc />
    public void Restore(Guid tenantId, TerminalPairingPin pin)
    {
        var now = Now;
        lock (_gate)
        {
            var state = State(tenantId);
            // Restore never overwrites a live or expired-but-present slot, and ignores a PIN that
            // has already lapsed.
            if (state.Slot is null && pin.ExpiresAt > now)
            {
                state.Slot = new Slot(pin);
            }
        }
    }

    /// <summary>
    /// True while verification is paused and the pause has not yet lapsed, given the current instant.
    /// </summary>
    /// <param name="state">The tenant's state.</param>
    /// <param name="now">The current instant.</param>
    /// <returns>True while paused.</returns>
    private static bool IsPaused(TenantState state, DateTime now)
        => state.PausedUntil is { } until && until > now;

    /// <summary>
    /// Whole seconds until the given instant, rounded up, so a client honouring it never retries
    /// slightly too early and is told "wrong pin" again for no apparent reason.
    /// </summary>
    /// <param name="until">When verification resumes.</param>
    /// <param name="now">The current instant.</param>
    /// <returns>The whole seconds remaining.</returns>
    private static int SecondsLeft(DateTime until, DateTime now)
        => (int)Math.Ceiling((until - now).TotalSeconds);

    /// <summary>
    /// The result describing an active pause.
    /// </summary>
    /// <param name="until">When verification resumes.</param>
    /// <param name="now">The current instant.</param>
    /// <param name="scope">Whether the tenant or one client is paused.</param>
    /// <param name="started">True when this attempt is what started the pause.</param>
    /// <returns>The paused result.</returns>
    private static PairingPinResult Paused(DateTime until, DateTime now, PairingPauseScope scope, bool started)
        => new(
            PairingPinOutcome.Paused,
            null,
            PauseStarted: started,
            RetryAfterSeconds: SecondsLeft(until, now),
            PausedFor: scope);

    /// <summary>
    /// A fresh six-digit pin, random but zero-padded to six characters so the terminal's fixed-width
    /// entry grid stays full — "000123" is a valid pin, "123" is not.
    /// </summary>
    /// <param name="now">The current instant.</param>
    /// <returns>The new pin.</returns>
    private static TerminalPairingPin Generate(DateTime now)
        => new(
            Pin: RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
            ExpiresAt: now.Add(PinLifetime));

    /// <summary>
    /// One tenant's pairing state.
    /// </summary>
    private sealed class TenantState
    {
        /// <summary>The active pin, if any.</summary>
        public Slot? Slot;

        /// <summary>When tenant-wide verification resumes, if it is paused.</summary>
        public DateTime? PausedUntil;

        /// <summary>Recent tenant-wide verification failures, trimmed to the failure window.</summary>
        public readonly Queue<(DateTime At, string Client)> Misses = [];

        /// <summary>Recent failures by connection address, trimmed to the failure window.</summary>
        public readonly Dictionary<string, Queue<DateTime>> ClientMisses = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per-connection pauses.</summary>
        public readonly Dictionary<string, DateTime> ClientPausedUntil = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The active invitation. Its pin is replaced when a tenant-wide pause extends the expiry.
    /// </summary>
    private sealed class Slot(TerminalPairingPin pin)
    {
        /// <summary>The served pin.</summary>
        public TerminalPairingPin Pin { get; set; } = pin;
    }
}
