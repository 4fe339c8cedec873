using System;
using System.Collections.Generic;
namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// הודעת DTO: רשומת תפקיד (Role) עם הרשאות ודגלי מערכת.
/// </summary>
public record RoleDto(
    Guid Id,
    string Name,
    bool IsSystemRole,
    bool IsProtected,
    IReadOnlyList<string> Permissions);

/// <summary>
/// הודעת DTO: נתוני בית עסק (Tenant).
/// </summary>
public record TenantDto(
    Guid Id,
    string Name,
    string BaseCurrency,
    string DefaultLanguage,
    bool IsActive);
