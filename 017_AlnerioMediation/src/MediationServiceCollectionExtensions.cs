using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Alnerio.Mediation;

public static class MediationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the mediator and every request and notification handler found in
    /// <paramref name="assemblies"/>. Open generic notification handlers are registered open, so
    /// they serve each notification type their constraints allow.
    /// </summary>
    public static MediationBuilder AddMediation(this IServiceCollection services, params Assembly[] assemblies)
    {
        services.TryAddTransient<IMediator, Mediator>();
        services.TryAddTransient<ISender>(sp => sp.GetRequiredService<IMediator>());
        services.TryAddTransient<IPublisher>(sp => sp.GetRequiredService<IMediator>());

        foreach (var type in assemblies.Distinct().SelectMany(LoadableTypes))
        {
            if (!type.IsClass || type.IsAbstract)
                continue;

            foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType))
            {
                var definition = contract.GetGenericTypeDefinition();
                if (definition == typeof(IRequestHandler<,>) && !type.IsGenericTypeDefinition)
                {
                    services.AddTransient(contract, type);
                }
                else if (definition == typeof(INotificationHandler<>))
                {
                    if (!type.IsGenericTypeDefinition)
                        services.AddTransient(contract, type);
                    else if (contract.GetGenericArguments()[0].IsGenericParameter)
                        services.AddTransient(typeof(INotificationHandler<>), type);
                }
            }
        }

        return new MediationBuilder(services);
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null)!;
        }
    }
}

/// <summary>Adds pipeline behaviours after <see cref="MediationServiceCollectionExtensions.AddMediation"/>.</summary>
public sealed class MediationBuilder
{
    public MediationBuilder(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }

    /// <summary>
    /// Adds an open generic <see cref="IPipelineBehavior{TRequest,TResponse}"/>. Each call nests
    /// inside the ones before it; a behaviour whose constraints a request does not meet is skipped
    /// for that request.
    /// </summary>
    public MediationBuilder AddOpenBehavior(Type openBehaviorType)
    {
        if (!openBehaviorType.IsGenericTypeDefinition || !openBehaviorType.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IPipelineBehavior<,>)))
            throw new ArgumentException(
                $"{openBehaviorType.FullName} is not an open generic IPipelineBehavior<,>.", nameof(openBehaviorType));

        Services.AddTransient(typeof(IPipelineBehavior<,>), openBehaviorType);
        return this;
    }
}
