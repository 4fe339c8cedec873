/*
 * Defines the login request, marked anonymous and auditable, with an optional terminal
 * registration token. Its response carries either an AuthResponse or, with RequiresTenantSelection
 * set, a selection token and tenants listing role name and default flag.
 */
using System.Linq.Expressions;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Commands;

public record LoginCommand(string Email, string Password, string? TerminalRegistrationToken = null)
    : IRequest<LoginResponse>, IAnonymousRequest, IAuditableCommand;

public record LoginResponse(
    bool RequiresTenantSelection,
    AuthResponse? Auth,
    TenantSelectionResponse? Selection);

public record TenantSelectionResponse(
    string SelectionToken,
    List<TenantListItem> Tenants);

public record TenantListItem(
    Guid Id,
    string Name,
    string Role,
    bool IsDefault);
