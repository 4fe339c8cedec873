/*
 * Models the single manifest row of a shared database, and its methods check state before changing
 * it. Initialization goes from Uninitialized through Initializing to Ready or Failed.
 * BeginRecovery re-enters Initializing from Failed or Corrupt and bumps InitializationGeneration.
 * A separate server lease is tracked by ActiveServerId, heartbeat time and a LeaseGeneration token
 * that callers must present to heartbeat. Each method takes the current time from its caller
 * rather than reading a clock, and writes it to UpdatedAtUtc through Touch.
 */
namespace Alnerio.Domain.SharedDatabase;

/// <summary>
/// Singleton row in the shared database's meta schema. The constant singleton
/// Id is the only default; everything else is set explicitly when the row is created.
/// </summary>
public sealed class SharedInstallationManifest
{
    public static readonly Guid SingletonId
        = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");

    public Guid Id { get; private set; } = SingletonId;

    public Guid InstallationId { get; private set; }

    public Guid TenantId { get; private set; }

    public int SchemaVersion { get; private set; }

    public int MinimumAppCompatVersion { get; private set; }

    public int? MaximumAppCompatVersion { get; private set; }

    public SharedInitializationState InitializationState { get; private set; }

    public int InitializationGeneration { get; private set; }

    public Guid? InitializationOwnerId { get; private set; }

    public DateTime? InitializationStartedAtUtc { get; private set; }

    public DateTime? InitializationCompletedAtUtc { get; private set; }

    public SharedInitFailureCode LastFailureCode { get; private set; }

    public DateTime? LastFailureAtUtc { get; private set; }

    public Guid? ActiveServerId { get; private set; }

    public DateTime? LeaseAcquiredAtUtc { get; private set; }

    public DateTime? LeaseHeartbeatAtUtc { get; private set; }

    /// <summary>
    /// Acts as the lease token. AcquireLease increments it and returns it, and TryHeartbeat
    /// requires the same value.
    /// </summary>
    public long LeaseGeneration { get; private set; }

    public Guid? LastBackupSetId { get; private set; }

    public DateTime CreatedAtUtc { get; private set; }

    public DateTime UpdatedAtUtc { get; private set; }

    private SharedInstallationManifest() { }

    public static SharedInstallationManifest Create(
        Guid installationId, Guid tenantId,
        int schemaVersion, int minimumAppCompatVersion,
        int? maximumAppCompatVersion, DateTime nowUtc)
    {
        // Only empty ids are rejected. Version numbers are stored as given, with no range or
        // ordering checks.
        if (installationId == Guid.Empty) throw new ArgumentException("Installation id is required.", nameof(installationId));
        if (tenantId == Guid.Empty) throw new ArgumentException("Tenant id is required.", nameof(tenantId));
        return new SharedInstallationManifest
        {
            Id = SingletonId,
            InstallationId = installationId,
            TenantId = tenantId,
            SchemaVersion = schemaVersion,
            MinimumAppCompatVersion = minimumAppCompatVersion,
            MaximumAppCompatVersion = maximumAppCompatVersion,
            InitializationState = SharedInitializationState.Uninitialized,
            InitializationGeneration = 0,
            LeaseGeneration = 0,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc,
        };
    }

    public void BeginInitialization(Guid ownerId, DateTime nowUtc)
    {
        // Valid only once per row. Later attempts from Failed or Corrupt must go through
        // BeginRecovery.
        if (InitializationState != SharedInitializationState.Uninitialized)
        {
            throw new InvalidOperationException(
                $"BeginInitialization requires Uninitialized; use BeginRecovery from {InitializationState}.");
        }
        Require(ownerId != Guid.Empty, "Owner id is required.");
        InitializationState = SharedInitializationState.Initializing;
        InitializationOwnerId = ownerId;
        InitializationStartedAtUtc = nowUtc;
        Touch(nowUtc);
    }

    /// <summary>Allowed only from Failed/Corrupt; bumps generation.</summary>
    public void BeginRecovery(Guid ownerId, DateTime nowUtc)
    {
        if (InitializationState is not (SharedInitializationState.Failed or SharedInitializationState.Corrupt))
        {
            throw new InvalidOperationException($"BeginRecovery is not valid from {InitializationState}.");
        }
        Require(ownerId != Guid.Empty, "Owner id is required.");
        InitializationState = SharedInitializationState.Initializing;
        // Counts recovery attempts. The first initialization leaves it at 0, and each recovery
        // adds 1.
        InitializationGeneration++;
        InitializationOwnerId = ownerId;
        InitializationStartedAtUtc = nowUtc;
        Touch(nowUtc);
    }

    public void MarkReady(DateTime nowUtc)
    {
        if (InitializationState != SharedInitializationState.Initializing)
        {
            throw new InvalidOperationException($"MarkReady requires Initializing; was {InitializationState}.");
        }
        InitializationState = SharedInitializationState.Ready;
        InitializationCompletedAtUtc = nowUtc;
        // Success clears any earlier failure, so LastFailureCode shows None once Ready.
        LastFailureCode = SharedInitFailureCode.None;
        LastFailureAtUtc = null;
        Touch(nowUtc);
    }

    public void RecordFailure(SharedInitFailureCode code, DateTime nowUtc)
    {
        if (InitializationState != SharedInitializationState.Initializing)
        {
            throw new InvalidOperationException($"RecordFailure requires Initializing; was {InitializationState}.");
        }
        // Failed is the state BeginRecovery accepts, so a failed run can be retried.
        InitializationState = SharedInitializationState.Failed;
        LastFailureCode = code;
        LastFailureAtUtc = nowUtc;
        Touch(nowUtc);
    }

    /// <summary>App too old if compat below minimum; otherwise a schema below
    /// the binary requires migration first.</summary>
    public SharedCompatibility CheckCompatibility(int binaryCompatVersion, int binarySchemaVersion)
        => Compare(SchemaVersion, MinimumAppCompatVersion, binaryCompatVersion, binarySchemaVersion);

    public static SharedCompatibility Compare(int schemaVersion, int minimumAppCompatVersion,
        int binaryCompatVersion, int binarySchemaVersion)
    {
        // The app-compat floor is checked first. With minimum 5 and binary compat 4, the result is
        // ServerUpgradeRequired even if the schema also lags. With binary compat 6, stored schema
        // 10 and binary schema 12, the result is MigrationRequired. A stored schema newer than the
        // binary counts as Compatible, and MaximumAppCompatVersion is not consulted.
        if (binaryCompatVersion < minimumAppCompatVersion)
            return SharedCompatibility.ServerUpgradeRequired;
        if (schemaVersion < binarySchemaVersion)
            return SharedCompatibility.MigrationRequired;
        return SharedCompatibility.Compatible;
    }

    public void SetSchemaVersion(int schemaVersion, int minimumAppCompatVersion,
        int? maximumAppCompatVersion, DateTime nowUtc)
    {
        // This setter checks no state and can lower any value; MarkUpgraded is the path that
        // guards against lowering.
        SchemaVersion = schemaVersion;
        MinimumAppCompatVersion = minimumAppCompatVersion;
        MaximumAppCompatVersion = maximumAppCompatVersion;
        Touch(nowUtc);
    }

    /// <summary>Ready-only mutation for an online shared upgrade, so already-running
    /// servers observe the schema/compatibility update. Same Touch discipline.</summary>
    public void MarkUpgraded(int schemaVersion, int minimumAppCompatVersion,
        int? maximumAppCompatVersion, DateTime nowUtc)
    {
        if (InitializationState != SharedInitializationState.Ready)
        {
            throw new InvalidOperationException($"MarkUpgraded requires Ready; was {InitializationState}.");
        }
        // Example with stored schema 10 and minimum 3: passing 12 and 2 gives schema 12 with
        // minimum 3. Passing 9 and 5 keeps schema 10, raises the minimum to 5, and leaves the
        // maximum unchanged.
        if (schemaVersion >= SchemaVersion)
        {
            // Never lower the client floor: a lower minimum would make CheckCompatibility
            // report Compatible again for clients that still need migration. An equal-schema
            // rerun still takes this branch and re-applies its maximum compat.
            SetSchemaVersion(schemaVersion,
                Math.Max(MinimumAppCompatVersion, minimumAppCompatVersion),
                maximumAppCompatVersion, nowUtc);
        }
        else
        {
            // Never lower the stored schema; only raise the client floor.
            MinimumAppCompatVersion = Math.Max(MinimumAppCompatVersion, minimumAppCompatVersion);
        }
        // A successful upgrade clears the failure recorded by RecordUpgradeFailure.
        LastFailureCode = SharedInitFailureCode.None;
        LastFailureAtUtc = null;
        Touch(nowUtc);
    }

    public void RecordUpgradeFailure(SharedInitFailureCode code, DateTime nowUtc)
    {
        if (InitializationState != SharedInitializationState.Ready)
        {
            throw new InvalidOperationException($"RecordUpgradeFailure requires Ready; was {InitializationState}.");
        }
        // The state stays Ready, so servers keep running while the failure code records what went
        // wrong.
        LastFailureCode = code;
        LastFailureAtUtc = nowUtc;
        Touch(nowUtc);
    }

    public long AcquireLease(Guid serverId, DateTime nowUtc)
    {
        // The previous holder is never checked, so any call takes over the lease. The bumped
        // generation makes the old holder's heartbeats fail.
        Require(serverId != Guid.Empty, "Server id is required.");
        ActiveServerId = serverId;
        LeaseAcquiredAtUtc = nowUtc;
        LeaseHeartbeatAtUtc = nowUtc;
        LeaseGeneration++;
        Touch(nowUtc);
        return LeaseGeneration;
    }

    public bool TryHeartbeat(Guid serverId, long expectedGeneration, DateTime nowUtc)
    {
        // Example: server A acquires generation 3, then B acquires generation 4. A's heartbeat
        // with 3 now returns false and changes nothing, not even UpdatedAtUtc.
        if (ActiveServerId != serverId || LeaseGeneration != expectedGeneration)
        {
            return false;
        }
        LeaseHeartbeatAtUtc = nowUtc;
        Touch(nowUtc);
        return true;
    }

    /// <summary>
    /// A released or never-acquired lease counts as expired. Otherwise the gap must strictly exceed
    /// expiry, so a gap exactly equal to it is still live.
    /// </summary>
    public bool IsLeaseExpired(DateTime nowUtc, TimeSpan expiry)
        => ActiveServerId is null
           || LeaseHeartbeatAtUtc is null
           || (nowUtc - LeaseHeartbeatAtUtc.Value) > expiry;

    public void ReleaseLease(DateTime nowUtc)
    {
        // LeaseAcquiredAtUtc is left as it was, while the cleared server id alone makes
        // IsLeaseExpired return true.
        ActiveServerId = null;
        LeaseHeartbeatAtUtc = null;
        // LeaseGeneration intentionally kept; only AcquireLease bumps it.
        Touch(nowUtc);
    }

    public void RecordBackupSet(Guid backupSetId, DateTime nowUtc)
    {
        LastBackupSetId = backupSetId;
        Touch(nowUtc);
    }

    private void Touch(DateTime nowUtc) => UpdatedAtUtc = nowUtc;

    private static void Require(bool condition, string message)
    {
        // Throws ArgumentException without a parameter name, unlike the named checks in Create.
        if (!condition) throw new ArgumentException(message);
    }
}
