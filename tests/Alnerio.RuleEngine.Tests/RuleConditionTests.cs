/*
 * Checks rule conditions against event properties along the full publishing path, and checks
 * ConditionValidation directly on both condition strings. Three PaymentMade events are published,
 * and the repository returns the same two rules for each. The Record action logs the name of every
 * rule that fires. Only the 150 Cash payment meets BigCashSale, because Voucher is not in the
 * tender list and 80 is under the threshold. The malformed rule never fires, so one entry is
 * expected.
 */
using System.Text.Json;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Conditions;
using Alnerio.RuleEngine.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.RuleEngine.Tests;

public class RuleConditionTests
{
    /// <summary>
    /// True only when the grand total is at least 100 and the tender type is Cash or Credit.
    /// </summary>
    private const string BigCashSale =
        """{"type":"and","children":[{"type":"compare","field":"ticket.grandTotal","operator":"gte","value":100},{"type":"compare","field":"payment.tenderType","operator":"in","value":["Cash","Credit"]}]}""";

    // gte needs a number; "lots" is none.
    private const string Malformed =
        """{"type":"compare","field":"ticket.grandTotal","operator":"gte","value":"lots"}""";

    [Fact]
    public async Task Rule_conditions_decide_against_the_event_fields_and_a_malformed_condition_is_refused()
    {
        Assert.True(ConditionValidation.IsValid(BigCashSale));
        Assert.False(ConditionValidation.IsValid(Malformed));

        var fired = new List<string>();
        var services = new ServiceCollection();
        services.AddSingleton(fired);
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddMediation(typeof(RuleConditionTests).Assembly, typeof(DependencyInjection).Assembly);
        services.AddRuleEngine();
        services.AddScoped<RuleEngineHandler>();
        services.AddScoped<IRuleRepository, Rules>();
        services.AddKeyedScoped<IRuleActionHandler, Record>("Record");
        // Built without scope validation, unlike the mediation tests, and resolved from a scope.
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IPublisher>();

        await publisher.Publish(new PaymentMade(150m, "Cash"));
        await publisher.Publish(new PaymentMade(150m, "Voucher"));
        await publisher.Publish(new PaymentMade(80m, "Cash"));

        Assert.Equal(["big cash sale: 150 Cash"], fired);
    }

    /// <summary>
    /// Gives the same two rules for any tenant and event type, built fresh on every call.
    /// </summary>
    private sealed class Rules : IRuleRepository
    {
        public Task<IReadOnlyList<CachedRule>> GetActiveRulesAsync(Guid tenantId, string eventType, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<CachedRule>>(
            [
                Rule("big cash sale", BigCashSale),
                Rule("malformed", Malformed),
            ]);

        /// <summary>
        /// Each rule gets a new id and one Transactional "Record" action whose key matches the
        /// keyed registration.
        /// </summary>
        private static CachedRule Rule(string name, string condition) =>
            new(Guid.NewGuid(), name, "PaymentMade", 0, JsonDocument.Parse(condition).RootElement,
                [new CachedRuleAction("Record", JsonDocument.Parse("{}").RootElement, "Transactional")]);
    }

    private sealed class Record(List<string> fired, IRuleCache cache) : IRuleActionHandler
    {
        public string ActionType => "Record";
        public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

        public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
        {
            var rules = await cache.GetRulesAsync(context.Event.TenantId, context.Event.EventType, ct);
            // Rules makes new ids on every call, so this lookup succeeds only if the cache returns
            // the same rules the engine evaluated.
            var name = rules.Single(r => r.RuleId == context.RuleId).Name;
            fired.Add($"{name}: {context.Event.Properties["ticket.grandTotal"]} {context.Event.Properties["payment.tenderType"]}");
        }
    }
}

public sealed class PaymentMade(decimal grandTotal, string tenderType) : IRuleEvent
{
    /// <summary>
    /// Static, so every PaymentMade belongs to one tenant and the cache lookup in Record finds the
    /// same rules.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    public string EventType => "PaymentMade";
    public Guid TenantId => Tenant;
    public Guid BranchId { get; } = Guid.NewGuid();
    public Guid UserId { get; } = Guid.NewGuid();
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Keys match the condition fields, and Record reads both to build its log entry.
    /// </summary>
    public IReadOnlyDictionary<string, object> Properties { get; } = new Dictionary<string, object>
    {
        ["ticket.grandTotal"] = grandTotal,
        ["payment.tenderType"] = tenderType,
    };
}
