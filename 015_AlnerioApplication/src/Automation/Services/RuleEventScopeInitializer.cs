using System;
using System.Collections.Generic;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Automation.Services;

/// <summary>
/// Rehidrata el scope de una ejecución de regla ya aceptada. Las ejecuciones de reglas corren en
/// scopes nuevos, pero las acciones son scoped: el servicio de tenant arranca sin contexto y este
/// initializer lo restaura desde el evento — <c>TenantId</c>/<c>UserId</c>/<c>BranchId</c> tipados
/// + el terminal (<c>terminal.id</c> en las propiedades).
/// <para>
/// El permiso de fondo no usa el principal denormalizado de la cola (una regla escribe en nombre del
/// sistema, no del usuario que generó el evento): sólo <c>"*"</c>.
/// </para>
/// </summary>
public sealed class RuleEventScopeInitializer : IRuleEventScopeInitializer
{
    /// <summary>
    /// Only the wildcard permission is granted, never the queued user's principal, because a rule
    /// writes on behalf of the system.
    /// </summary>
    private static readonly IReadOnlyList<string> BackgroundPermissions = new[] { "*" };

    public Task InitializeAsync(IServiceProvider scopedServices, IRuleEvent ruleEvent, CancellationToken ct)
    {
        // An event without a tenant leaves the scope without tenant context; nothing is set.
        if (ruleEvent.TenantId == Guid.Empty)
        {
            return Task.CompletedTask;
        }

        // Only a Guid value counts as a terminal id; a missing key or a value of another type
        // leaves the terminal unset.
        Guid? terminalId = ruleEvent.Properties.TryGetValue("terminal.id", out var v) && v is Guid tid
            ? tid
            : null;

        var tenant = scopedServices.GetRequiredService<ICurrentTenantService>();
        tenant.SetTenant(
            ruleEvent.TenantId,
            ruleEvent.UserId,
            ruleEvent.BranchId == Guid.Empty ? null : ruleEvent.BranchId,
            BackgroundPermissions,
            terminalId: terminalId);

        return Task.CompletedTask;
    }
}
