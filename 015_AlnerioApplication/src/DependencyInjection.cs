using System.Reflection;
using Alnerio.Application.Automation.Actions;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Automation.StatusGroups;
using Microsoft.Extensions.DependencyInjection;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Application.Telemetry;
using Alnerio.Application.Backup;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Notifications;
using Alnerio.Application.Setup;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Engine;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Mediation;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Catalog.DailyAvailability;
using TicketStateChanged = Alnerio.Application.Automation.Events.TicketStateChangedEvent;
using TicketVoided = Alnerio.Application.Automation.Events.TicketVoidedEvent;
using TicketCreated = Alnerio.Application.Automation.Events.TicketCreatedEvent;

namespace Alnerio.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(
        this IServiceCollection services)
    {
        // Fail startup if two import columns share an alias (case-insensitive),
        // otherwise the header synonym map and the per-row reader would silently pick different winners.
        Alnerio.Application.Import.ImportColumns.AssertAliasesAreUnique();
        // Parse-slot bound for imports: one shared limiter so concurrent preview/apply across requests
        // can't oversubscribe the parser.
        services.AddSingleton<Alnerio.Application.Import.ImportParseSlots>();
        // Scoped: a request scope wraps one upload, parses it once, then reads it repeatedly from the parsed
        // snapshot.
        services.AddScoped<Alnerio.Application.Import.ImportFileReader>();
        // Scoped: the resumable import-as-draft surface reads a server-backed draft per request.
        services.AddScoped<Alnerio.Application.Import.ImportDraftReader>();
        // The advisory per-row validator over that draft.
        services.AddScoped<Alnerio.Application.Import.ImportDraftEditor>();
        // Scoped: a request scope wraps the single explicit commit that writes draft+marker atomically.
        services.AddScoped<Alnerio.Application.Import.SetupImportWriter>();

        // Commercial feature gating: the single entitlement-resolution service.
        // Scoped so the foreground path and the background job each get a request scope over the tenant database.
        services.AddScoped<IFeatureStatus, FeatureStatus>();

        var applicationAssembly = typeof(DependencyInjection).Assembly;
        var ruleEngineAssembly = typeof(Alnerio.RuleEngine.DependencyInjection).Assembly;

        // The mediation pipeline is scanned across both the application and rule-engine
        // assemblies. Open behaviors are added in this sequence, and the sequence decides how they
        // nest around each handler, so reordering them changes which checks run before others.
        services.AddMediation(applicationAssembly, ruleEngineAssembly)
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Deferred.DeferredEventsBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.LiveChangePushBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.TenantBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.FeatureGateBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.PermissionBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.ValidationBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.PosReadinessBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Idempotency.TillWriteIdempotencyBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.SalesAuthorizationBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.SaleLineAuthorizationBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.AuditBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Common.Behaviors.ControlledSubstanceBehavior<,>))
            .AddOpenBehavior(typeof(Alnerio.Application.Telemetry.TelemetryBehavior<,>));

        services.AddScoped<Alnerio.Application.Common.Audit.AuditOutcome>();
        // Forced-sign-out port: the inert default is only a safety net for hosts
        // booted without the Server's runtime manager.
        services.TryAddSingleton<IUserSessionTerminator, NoUserSessionTerminator>();
        // Session validity port: inert default = all live until the Server
        // boot registers the real singleton.
        services.TryAddSingleton<ISessionLiveness, AlwaysLiveSessions>();
        // IAuditOutcome resolves to the same scoped AuditOutcome instance, so whatever is written
        // through the interface is what the concrete type holds within that request.
        services.AddScoped<IAuditOutcome>(sp => sp.GetRequiredService<Alnerio.Application.Common.Audit.AuditOutcome>());
        services.AddScoped<Alnerio.Application.Common.Idempotency.TillWriteKeys>();
        services.AddScoped<Alnerio.Application.Common.Idempotency.ITillWriteReplay<Alnerio.Application.POS.DTOs.TicketDto>, Alnerio.Application.Common.Idempotency.TicketTillWriteReplay>();
        services.AddScoped<Alnerio.Application.Common.Idempotency.ITillWriteReplay<Alnerio.Application.Shifts.DTOs.CashMovementDto>, Alnerio.Application.Common.Idempotency.CashMovementTillWriteReplay>();

        // These are plain AddSingleton registrations, not TryAdd, so a host must register its own
        // binding after AddApplication for it to take effect.
        services.AddSingleton<Alnerio.Application.Common.Interfaces.ILicenseEntitlements, Alnerio.Application.Common.Services.NoLicenseEntitlements>();
        services.AddSingleton<Alnerio.Application.Common.Interfaces.IResourceCaps, Alnerio.Application.Common.Services.NoResourceCaps>();
        services.AddSingleton<Alnerio.Application.Common.Interfaces.ISalesAuthorization, Alnerio.Application.Common.Services.AllowAllSalesAuthorization>();
        services.AddSingleton<Alnerio.Application.Common.Interfaces.ITrialLifecycle, Alnerio.Application.Common.Services.NoOpTrialLifecycle>();
        services.AddScoped<Alnerio.Application.Common.Interfaces.ISaleOriginationInspector, Alnerio.Application.Common.Services.SaleOriginationInspector>();
        services.AddScoped<Alnerio.Application.Telemetry.ITelemetryRecorder, Alnerio.Application.Telemetry.NoOpTelemetryRecorder>();
        services.AddScoped<Alnerio.Application.Backup.IBackupService, Alnerio.Application.Backup.NoOpBackupService>();
        services.AddSingleton<Alnerio.Application.Backup.IServerRestarter, Alnerio.Application.Backup.NoOpServerRestarter>();
        // The deferred restore-marker writer + the durable backup status file.
        services.AddSingleton<Alnerio.Application.Common.Services.RestoreMarker>();
        services.AddSingleton<Alnerio.Application.Backup.BackupStatusStore>();

        // Self-update: TryAdd yields to a host's own registration when the updater is on;
        // the disabled no-op otherwise, so no endpoint can apply a release while the feature is off.
        services.TryAddSingleton<Alnerio.Application.Updates.IUpdateCenter,
            Alnerio.Application.Updates.DisabledUpdateCenter>();
        // Revoke-on-delete: the no-op default is a safety net for hosts booted without a real revoker.
        services.TryAddSingleton<Alnerio.Application.Devices.Services.IDeviceHostRevoker,
            Alnerio.Application.Devices.Services.NoOpDeviceHostRevoker>();
        // The server-machine seam (a host's own registration wins via TryAdd).
        services.TryAddSingleton<Alnerio.Application.Devices.Services.IServerMachine,
            Alnerio.Application.Devices.Services.EnvironmentServerMachine>();
        // The per-terminal-class fan-out throttle.
        services.AddSingleton<Alnerio.Application.Identity.Services.TerminalVersionThrottle>();
        // The per-backup verification store.
        services.AddSingleton<Alnerio.Application.Backup.IBackupVerifier, Alnerio.Application.Backup.NoOpBackupVerifier>();
        // The telemetry "once a day" store + submit throttle.
        services.AddSingleton<Alnerio.Application.Telemetry.TelemetryDailyDedupe>();
        services.AddSingleton<Alnerio.Application.Telemetry.TelemetrySubmitThrottle>();
        // Maps a request type name to a telemetry event name. Only these three commands are
        // listed, and this is the only Dictionary<string, string> singleton registered here.
        services.AddSingleton<Dictionary<string, string>>(new Dictionary<string, string>
        {
            ["CreateTicketCommand"] = "ticket_created",
            ["OpenShiftCommand"] = "shift_opened",
            ["CloseShiftCommand"] = "shift_closed"
        });

        // Validators are scoped so they can depend on scoped services such as the tenant database.
        services.AddValidatorsFromAssembly(
            applicationAssembly,
            ServiceLifetime.Scoped);

        services.AddScoped<TenantAuthService>();

        // Business-calendar date defaults/previews.
        services.AddScoped<Alnerio.Application.Common.Time.IBusinessCalendarProvider, Alnerio.Application.Common.Time.BusinessCalendarProvider>();

        // The application's single now-source: clock reads flow through TimeProvider so a shifted-now
        // provider has one seam. The Server may override it via TryAdd-sequenced registration.
        services.TryAddSingleton(TimeProvider.System);

        services.TryAddSingleton<INotificationPush, NoNotificationPush>();
        // TryAddScoped yields to a request-origin registration made before this call.
        services.TryAddScoped<IRequestOrigin, NoRequestOrigin>();
        services.AddScoped<Alnerio.Application.Setup.IPosReadinessService, Alnerio.Application.Setup.PosReadinessService>();
        services.AddScoped<NumberingReadiness>();
        services.AddScoped<TicketCloser>();
        services.AddScoped<TicketVoider>();
        services.AddScoped<Alnerio.Application.Inventory.Stores.StoreReadiness>();
        // Unified store integrity state: reads every integrity signal behind one gate.
        services.AddSingleton<Alnerio.Application.Inventory.Stores.IStoreIntegrityState,
            Alnerio.Application.Inventory.Stores.StoreIntegrityState>();
        services.AddScoped<Alnerio.Application.POS.Services.ITicketNumberAllocator, Alnerio.Application.POS.Services.TicketNumberAllocator>();
        services.AddScoped<Alnerio.Application.POS.Services.AutoTaxService>();
        services.AddScoped<Alnerio.Application.Catalog.DailyAvailability.DailyAvailabilityLedger>();
        services.AddScoped<Alnerio.Application.Catalog.DailyAvailability.DailyQuantityAdjuster>();
        services.AddScoped<Alnerio.Application.POS.Commands.TicketTimerWriter>();
        // ONE seat for every ticket-status write. The initializer writes the first status
        // (used by CreateTicket); the store is the general read service.
        services.AddScoped<TicketStatusWriter>();
        services.AddScoped<TicketStatusInitializer>();
        services.AddScoped<TicketStatusGroupStore>();
        services.AddScoped<Alnerio.Application.Settings.WorkflowBundles.WorkflowBundleApplier>();

        services.AddScoped<DeferredEventLog>();
        services.AddScoped<DeferredEvents>();
        services.AddScoped<DeferredDispatchContext>();
        services.AddScoped<IDurableRuleActionQueue, DurableRuleActionQueue>();
        services.AddSingleton<DeferredEventDispatcher>();
        // Each instance handles one event, named by nameof. Renaming the event class therefore
        // changes the key the handler is bound to.
        services.AddSingleton<IDeferredEventHandler>(
            new RuleEventDeferredHandler(nameof(TicketStateChanged)));
        services.AddSingleton<IDeferredEventHandler>(
            new RuleEventDeferredHandler(nameof(TicketVoided)));
        services.AddSingleton<IDeferredEventHandler>(
            new RuleEventDeferredHandler(nameof(TicketCreated)));
        services.AddSingleton<IDeferredEventHandler, TicketStatusChangedDeferredHandler>();
        services.AddSingleton<IDeferredEventHandler, FollowRetryDeferredHandler>();
        services.AddSingleton<IDeferredEventHandler, PrintBellDeferredHandler>();
        services.AddSingleton<IDeferredEventHandler, RuleActionDeferredHandler>();
        services.AddSingleton<IDeferredEventHandler, ReceiptIssuanceDeferredHandler>();
        services.AddScoped<ReceiptIssuer>();
        services.AddScoped<ReceiptRecovery>();
        services.AddScoped<ReceiptSlips>();
        services.AddScoped<ReceiptsReadiness>();
        // Inert until a host wires real dispatchers; a host that registers first keeps its binding.
        services.TryAddSingleton<IReceiptDispatchCapability>(ReceiptDispatchCapability.None);

        // Ticket-status projectors: TicketStatusEvents writes the event log; TicketStatusFollow resolves
        // follow/bulk/cancel on a set transition.
        services.AddScoped<TicketStatusEvents>();
        services.AddScoped<TicketStatusFollow>();

        services.AddScoped<IRuleConditionPropertySource, TicketStatusConditionSource>();
        // Descriptor-backed contents properties + operators (count/lines, per-line product filters).
        services.AddScoped<IRuleConditionPropertySource, Alnerio.Application.Automation.TicketContents.TicketContentsConditionSource>();
        services.AddScoped<IRuleRepository, RuleRepository>();

        services.AddScoped<RuleEngineHandler>();
        // Forwarders must be registered before validation runs, and validation throws during
        // registration, so a missing forwarder surfaces at boot rather than when the first event
        // is published.
        RegisterRuleEventForwarders(services, applicationAssembly);
        ValidateRuleEventForwarders(applicationAssembly);

        // Each key is the action name that a handler is resolved by. A duplicate key would make
        // the later registration the one resolved for that key.
        services.AddKeyedScoped<IRuleActionHandler, DeductInventoryActionHandler>("DeductInventory");
        services.AddKeyedScoped<IRuleActionHandler, PrintReceiptActionHandler>("Print");
        services.AddKeyedScoped<IRuleActionHandler, ReverseInventoryActionHandler>("ReverseInventory");
        services.AddKeyedScoped<IRuleActionHandler, UpdateEntityStateActionHandler>("UpdateEntityState");
        // The pure-control primitives (never inventory/money/state).
        services.AddKeyedScoped<IRuleActionHandler, ShowMessageActionHandler>("ShowMessage");
        services.AddKeyedScoped<IRuleActionHandler, SendToKdsActionHandler>("SendToKds");
        services.AddKeyedScoped<IRuleActionHandler, SetTagActionHandler>("SetTag");
        // Declarative control action.
        services.AddKeyedScoped<IRuleActionHandler, ChangeTicketStateActionHandler>("ChangeTicketState");
        services.AddKeyedScoped<IRuleActionHandler, ExecutePrintDocumentActionHandler>("ExecutePrintDocument");
        services.AddSingleton<IRuleExecutionRecorder, RuleExecutionRecorder>();
        services.AddSingleton<IRuleEventScopeInitializer, RuleEventScopeInitializer>();
        // Every event and action descriptor is registered as its own singleton instance, so
        // consumers see them as an IEnumerable in the order they are listed.
        foreach (var descriptor in Alnerio.Application.Automation.Descriptors.RuleDescriptors.Events)
            services.AddSingleton<IEventTypeDescriptor>(descriptor);
        foreach (var descriptor in Alnerio.Application.Automation.Descriptors.RuleDescriptors.Actions)
            services.AddSingleton<IActionTypeDescriptor>(descriptor);

        services.AddScoped<RuleActionFitCheck>();
        services.AddScoped<IRuleUnitOfWork, RuleUnitOfWork>();

        return services;
    }

    /// <summary>
    /// Fails startup when a concrete IRuleEvent in the application assembly or any assembly it
    /// references has no forwarder. RegisterRuleEventForwarders scans only the application
    /// assembly, so an event class in another loaded production assembly would otherwise never
    /// reach the rule engine.
    /// </summary>
    private static void ValidateRuleEventForwarders(Assembly applicationAssembly)
    {
        var eventTypes = applicationAssembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } &&
                        typeof(IRuleEvent).IsAssignableFrom(t))
            .ToList();

        // An application assembly without any rule event means the scan or the assembly itself is
        // wrong, so startup fails rather than running with an empty rule-event surface.
        if (eventTypes.Count == 0)
        {
            throw new InvalidOperationException(
                "No IRuleEvent implementations found in the Application assembly. " +
                "Ensure at least one concrete class implements IRuleEvent.");
        }

        var productionAssemblyNames = applicationAssembly
            .GetReferencedAssemblies()
            .Select(name => name.Name)
            .Append(applicationAssembly.GetName().Name)
            .ToHashSet(StringComparer.Ordinal);

        // Only assemblies already loaded into the AppDomain are scanned, so a referenced assembly
        // that has not loaded yet contributes no event types. Names are matched ordinally, and a
        // null assembly name becomes an empty string.
        var allEventTypes = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => productionAssemblyNames.Contains(a.GetName().Name ?? string.Empty))
            .SelectMany(a =>
            {
                // An assembly whose types cannot all be loaded is treated as having none, so a
                // single bad assembly cannot block startup; its event types simply go unchecked.
                try
                {
                    return a.GetTypes();
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            })
            .Where(t => t is { IsClass: true, IsAbstract: false } &&
                        typeof(IRuleEvent).IsAssignableFrom(t))
            .ToList();

        // Both lists come from the same filter, so the difference is exactly the concrete
        // IRuleEvent classes outside the application assembly. One such class is enough to abort
        // AddApplication.
        var unregistered = allEventTypes.Except(eventTypes).ToList();
        if (unregistered.Count > 0)
        {
            var typeNames = string.Join(", ", unregistered.Select(t => t.FullName));
            throw new InvalidOperationException(
                $"The following IRuleEvent types are not registered with rule event forwarders: {typeNames}. " +
                "Add them to the Application assembly or update RegisterRuleEventForwarders to scan their assembly.");
        }
    }

    /// <summary>
    /// Each concrete IRuleEvent T in the application assembly gets RuleEventForwarder&lt;T&gt; as a
    /// scoped INotificationHandler&lt;T&gt;. For example, TicketVoided is registered as
    /// INotificationHandler&lt;TicketVoided&gt; and served by
    /// RuleEventForwarder&lt;TicketVoided&gt;.
    /// </summary>
    private static void RegisterRuleEventForwarders(
        IServiceCollection services,
        Assembly applicationAssembly)
    {
        var forwarderDefinition = typeof(RuleEventForwarder<>);
        var notificationDefinition = typeof(INotificationHandler<>);

        var eventTypes = applicationAssembly
            .GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false } &&
                        typeof(IRuleEvent).IsAssignableFrom(t));

        foreach (var eventType in eventTypes)
        {
            var notificationInterface = notificationDefinition.MakeGenericType(eventType);
            var forwarderType = forwarderDefinition.MakeGenericType(eventType);

            services.AddScoped(notificationInterface, forwarderType);
        }
    }
}
