/*
 * Checks the mediator end to end through a dependency-injection container. Pipeline behaviours
 * wrap request handlers in registration order, and a behaviour whose generic constraint a request
 * doesn't meet is left out. Both result-less handler shapes can be reached through Send, and a
 * domain event published as IDomainEvent reaches its own handler and the rule engine once each.
 * Every test builds a fresh container through Build with a singleton Trace whose Steps list
 * records what ran and in what order. The requests, handlers, behaviours, event and rule types
 * below the test class are what the assembly scan picks up.
 */
using System.Text.Json;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Mediation.Tests;

public class MediationTests
{
    [Fact]
    public async Task Request_passes_the_open_behaviours_in_registered_order_and_a_refusal_stops_the_handler()
    {
        var trace = new Trace();
        // Scanning this assembly registers the handlers below; the behaviours are added outer,
        // gate, inner, and that order becomes the nesting order.
        using var provider = Build(trace, s => s.AddMediation(typeof(MediationTests).Assembly)
            .AddOpenBehavior(typeof(OuterBehavior<,>))
            .AddOpenBehavior(typeof(GateBehavior<,>))
            .AddOpenBehavior(typeof(InnerBehavior<,>)));
        using var scope = provider.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        Assert.Equal("done:7", await sender.Send(new Ping(7, Allowed: true)));
        // The first registered behaviour is outermost and the handler runs last.
        Assert.Equal(["outer", "gate", "inner", "handler"], trace.Steps);

        trace.Steps.Clear();
        // The gate throws for a disallowed Ping, so neither the inner behaviour nor the handler
        // runs, and the trace stops at "gate".
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sender.Send(new Ping(8, Allowed: false)));
        Assert.Equal(["outer", "gate"], trace.Steps);
    }

    [Fact]
    public async Task Requests_without_result_reach_either_handler_shape_and_skip_behaviours_they_do_not_meet()
    {
        var trace = new Trace();
        using var provider = Build(trace, s => s.AddMediation(typeof(MediationTests).Assembly)
            .AddOpenBehavior(typeof(OuterBehavior<,>))
            .AddOpenBehavior(typeof(GateBehavior<,>)));
        using var scope = provider.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        // DeleteThing's handler returns Task and ArchiveThing's returns Task<Unit>, yet both come
        // back as Unit.Value; neither request implements IGated, so only the outer behaviour runs.
        Assert.Equal(Unit.Value, await sender.Send(new DeleteThing("a")));
        Assert.Equal(Unit.Value, await sender.Send(new ArchiveThing("b")));
        Assert.Equal(["outer", "delete:a", "outer", "archive:b"], trace.Steps);
    }

    [Fact]
    public async Task Publishing_a_domain_event_reaches_its_own_handler_and_the_rule_engine_once_through_the_forwarder()
    {
        var trace = new Trace();
        using var provider = Build(trace, s =>
        {
            // As the application registers it: both assemblies scanned, the rule engine handler,
            // and an explicit forwarder per rule event on top of the scanned open forwarder.
            s.AddMediation(typeof(MediationTests).Assembly, typeof(Alnerio.RuleEngine.DependencyInjection).Assembly);
            s.AddRuleEngine();
            s.AddScoped<RuleEngineHandler>();
            s.AddScoped(typeof(INotificationHandler<TicketPaid>), typeof(RuleEventForwarder<TicketPaid>));
            s.AddScoped<IRuleRepository, OneRuleRepository>();
            s.AddKeyedScoped<IRuleActionHandler, TraceAction>("Trace");
        });
        using var scope = provider.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IPublisher>();

        // Published through its interface, as the save interceptor publishes domain events.
        await publisher.Publish<IDomainEvent>(new TicketPaid(Guid.NewGuid(), 120m));

        // The scanned open forwarder and the explicit one for TicketPaid must not both deliver, so
        // exactly one rule step appears next to the event's own handler step.
        Assert.Equal(2, trace.Steps.Count);
        Assert.Contains("own:TicketPaid", trace.Steps);
        Assert.Contains("rule:TicketPaid", trace.Steps);
    }

    /// <summary>
    /// Every test shares this setup: Trace is a singleton so all handlers append to one list,
    /// ILogger&lt;&gt; resolves to NullLogger, and ValidateScopes makes resolving scoped services
    /// from the root throw, which is why tests resolve from a scope.
    /// </summary>
    private static ServiceProvider Build(Trace trace, Action<IServiceCollection> configure)
    {
        var services = new ServiceCollection();
        services.AddSingleton(trace);
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        configure(services);
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }
}

public sealed class Trace
{
    public List<string> Steps { get; } = [];
}

/// <summary>
/// Target of GateBehavior's constraint; only requests implementing it get the gate in their
/// pipeline.
/// </summary>
public interface IGated
{
    bool Allowed { get; }
}

public record Ping(int Number, bool Allowed) : IRequest<string>, IGated;

public class PingHandler(Trace trace) : IRequestHandler<Ping, string>
{
    public Task<string> Handle(Ping request, CancellationToken cancellationToken)
    {
        trace.Steps.Add("handler");
        return Task.FromResult($"done:{request.Number}");
    }
}

public record DeleteThing(string Name) : IRequest;

public class DeleteThingHandler(Trace trace) : IRequestHandler<DeleteThing>
{
    public Task Handle(DeleteThing request, CancellationToken cancellationToken)
    {
        trace.Steps.Add($"delete:{request.Name}");
        return Task.CompletedTask;
    }
}

public record ArchiveThing(string Name) : IRequest;

/// <summary>
/// Same request shape as DeleteThing, but Handle returns Task&lt;Unit&gt;, the second handler form
/// the void-request test sends to.
/// </summary>
public class ArchiveThingHandler(Trace trace) : IRequestHandler<ArchiveThing>
{
    public Task<Unit> Handle(ArchiveThing request, CancellationToken cancellationToken)
    {
        trace.Steps.Add($"archive:{request.Name}");
        return Task.FromResult(Unit.Value);
    }
}

public class OuterBehavior<TRequest, TResponse>(Trace trace) : IPipelineBehavior<TRequest, TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        trace.Steps.Add("outer");
        // Records before calling next, so "outer" is logged ahead of anything nested inside it.
        return await next(cancellationToken);
    }
}

/// <summary>
/// The IGated constraint leaves this behaviour out for requests that don't implement it, as the
/// DeleteThing and ArchiveThing trace shows.
/// </summary>
public class GateBehavior<TRequest, TResponse>(Trace trace) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IGated
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        trace.Steps.Add("gate");
        if (!request.Allowed)
            throw new UnauthorizedAccessException();
        return await next();
    }
}

public class InnerBehavior<TRequest, TResponse>(Trace trace) : IPipelineBehavior<TRequest, TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        trace.Steps.Add("inner");
        return await next();
    }
}

/// <summary>
/// Carries the grand total in Properties under "ticket.grandTotal"; branch and user ids are new for
/// each instance.
/// </summary>
public class TicketPaid(Guid tenantId, decimal grandTotal) : IRuleEvent
{
    public string EventType => "TicketPaid";
    public Guid TenantId { get; } = tenantId;
    public Guid BranchId { get; } = Guid.NewGuid();
    public Guid UserId { get; } = Guid.NewGuid();
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; } =
        new Dictionary<string, object> { ["ticket.grandTotal"] = grandTotal };
}

public class TicketPaidHandler(Trace trace) : INotificationHandler<TicketPaid>
{
    public Task Handle(TicketPaid notification, CancellationToken cancellationToken)
    {
        trace.Steps.Add("own:" + notification.EventType);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Returns one rule for whatever event type is asked, with an always-true condition and one
/// Transactional "Trace" action, so every rule event published in the test fires TraceAction.
/// </summary>
public class OneRuleRepository : IRuleRepository
{
    public Task<IReadOnlyList<CachedRule>> GetActiveRulesAsync(Guid tenantId, string eventType, CancellationToken ct)
    {
        var rule = new CachedRule(Guid.NewGuid(), "Trace paid tickets", eventType, 0,
            JsonDocument.Parse("""{"type":"true"}""").RootElement,
            [new CachedRuleAction("Trace", JsonDocument.Parse("{}").RootElement, "Transactional")]);
        return Task.FromResult<IReadOnlyList<CachedRule>>([rule]);
    }
}

/// <summary>
/// Registered under the key "Trace", matching the action type the repository's rule names, and logs
/// "rule:" plus the event type.
/// </summary>
public class TraceAction(Trace trace) : IRuleActionHandler
{
    public string ActionType => "Trace";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    public Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        trace.Steps.Add("rule:" + context.Event.EventType);
        return Task.CompletedTask;
    }
}
