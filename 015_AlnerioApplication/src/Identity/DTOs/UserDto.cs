/*
 * A compact user summary with the Id, email, name, active flag and optional branch.
 */
namespace Alnerio.Application.Identity.DTOs;

public record UserDto(
    Guid Id,
    string Email,
    string FullName,
    bool IsActive,
    Guid? BranchId);
