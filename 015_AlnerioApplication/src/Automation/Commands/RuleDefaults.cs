/*
 * Declares the query that lists catalog default rules missing from a tenant's rule list, each as
 * key, name and event type, behind the settings:manage permission.
 */
using System.Text.Json;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// A catalog default missing from a tenant's rule list.
/// </summary>
public record MissingDefaultRuleDto(string Key, string Name, string EventType);

public record ListMissingDefaultRulesQuery : IRequest<List<MissingDefaultRuleDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
