/*
 * Picks the database this install runs on at boot, using the commit state in the encrypted config
 * read result. An install that has never committed always runs Local, and the configured default
 * mode only changes the reason and message recorded. A committed Local install stays Local. A
 * committed Shared install runs Shared only when its config was read and the needed credentials
 * exist; otherwise it goes to Maintenance with the specific failure reason.
 */
using Alnerio.Application.Database;
using Microsoft.Extensions.Configuration;

namespace Alnerio.Api.Desktop;

/// <summary>Decides at boot whether this install runs on its local database, the shared one, or in maintenance.</summary>
public sealed class DesktopBootModeResolver
{
    public DesktopDatabaseSelection Resolve(IConfiguration configuration, DesktopDatabaseConfigReadResult encryptedConfig)
    {
        // A commit state not listed here takes the never-committed path, so it resolves to Local
        // rather than Maintenance.
        switch (encryptedConfig.CommitState)
        {
            case DesktopDatabaseCommitState.NeverCommitted:
                return ResolveNeverCommitted(configuration);
            case DesktopDatabaseCommitState.LocalCommitted:
                return DesktopDatabaseSelection.Local(DesktopDatabaseReason.CommittedLocal, null);
            case DesktopDatabaseCommitState.SharedCommitted:
                return ResolveCommittedShared(encryptedConfig);
            default:
                return ResolveNeverCommitted(configuration);
        }
    }

    private static DesktopDatabaseSelection ResolveNeverCommitted(IConfiguration configuration)
    {
        string? defaultMode = configuration["Database:DefaultMode"];
        // A missing, blank or "Local" value, in any letter case, gives DefaultLocal with no
        // message.
        if (string.IsNullOrWhiteSpace(defaultMode) || defaultMode.Equals("Local", StringComparison.OrdinalIgnoreCase))
        {
            return DesktopDatabaseSelection.Local(DesktopDatabaseReason.DefaultLocal, null);
        }

        // Shared cannot be honoured before shared settings are committed, so it is recorded as not
        // applied: for example "shared" yields Local with DefaultModeNotApplied and a message.
        if (defaultMode.Equals("Shared", StringComparison.OrdinalIgnoreCase))
        {
            return DesktopDatabaseSelection.Local(DesktopDatabaseReason.DefaultModeNotApplied,
                "Database:DefaultMode=Shared but no shared configuration has been committed; using Local.");
        }

        // Any other value, for example "Remote", also falls back to Local, and the raw value is
        // echoed in the message.
        return DesktopDatabaseSelection.Local(DesktopDatabaseReason.DefaultModeNotApplied,
            $"Unrecognized Database:DefaultMode '{defaultMode}'; using Local.");
    }

    private static DesktopDatabaseSelection ResolveCommittedShared(DesktopDatabaseConfigReadResult config)
    {
        // Each read failure maps to its own Maintenance reason, so a broken shared config never
        // silently falls back to Local.
        switch (config.Outcome)
        {
            case DesktopDatabaseConfigOutcome.Missing:
            case DesktopDatabaseConfigOutcome.FileMissing:
                return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.SharedConfigMissing);
            case DesktopDatabaseConfigOutcome.Corrupt:
                return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.SharedConfigCorrupt);
            case DesktopDatabaseConfigOutcome.DecryptionFailed:
            case DesktopDatabaseConfigOutcome.ProtectorUnavailable:
                return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.SharedConfigUnreadable);
            case DesktopDatabaseConfigOutcome.UnsupportedVersion:
            case DesktopDatabaseConfigOutcome.UnsupportedFutureFormat:
                return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.SharedConfigUnsupported);
            // Outcomes not listed above count as a usable read; the credentials are checked next.
            default:
                if (!config.HasRuntimeCredentials)
                {
                    return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.RuntimeCredentialsMissing);
                }

                // Migrator credentials matter only when a migration is pending:
                // MigrationRequired=false with no migrator credentials still gives Shared.
                if (config.MigrationRequired && !config.HasMigratorCredentials)
                {
                    return DesktopDatabaseSelection.Maintenance(DesktopDatabaseReason.MigratorCredentialsMissing);
                }

                return DesktopDatabaseSelection.Shared();
        }
    }
}
