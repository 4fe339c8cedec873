/*
 * Immutable records describing one user in detail: account, branch, role with its permission
 * names, startup screen, timestamps and assigned departments.
 */
namespace Alnerio.Application.Identity.DTOs;

public record UserDetailDto(
    Guid Id,
    string Email,
    string FullName,
    bool IsActive,
    Guid? BranchId,
    string BranchName,
    Guid? RoleId,
    string RoleName,
    List<string> Permissions,
    string StartupScreen,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    List<AssignedDepartmentDto> Departments);

/// <summary>
/// One department assigned to the user, with two name fields and its own active flag.
/// </summary>
public record AssignedDepartmentDto(
    Guid Id,
    string NameAr,
    string NameEn,
    bool IsActive);
