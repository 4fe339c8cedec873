using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Engine;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.RuleEngine;

public static class DependencyInjection
{
    public static IServiceCollection AddRuleEngine(this IServiceCollection services)
    {
        // Cross-request cache — singleton so it survives across scopes.
        // The DB fetch inside it runs in a fresh scope (see RuleCache).
        services.AddSingleton<IRuleCache, RuleCache>();

        services.AddScoped<RuleDispatchFailures>();
        services.AddScoped<RuleReplay>();

        services.AddSingleton<IBackgroundActionQueue, BackgroundActionQueue>();
        // Resolves the hosted service from the interface registration so the host starts the same
        // singleton that Enqueue writes to; registering the type again would create a second,
        // unread queue.
        services.AddHostedService(sp => (BackgroundActionQueue)sp.GetRequiredService<IBackgroundActionQueue>());

        return services;
    }
}
