/*
 * Carries one boolean flag, TillWithoutDrawer, in a record compared by value.
 */
namespace Alnerio.Application.Shifts.DTOs;

public record SessionDrawerDto(bool TillWithoutDrawer);
