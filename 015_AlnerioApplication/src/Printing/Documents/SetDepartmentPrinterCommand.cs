namespace Alnerio.Application.Printing.Documents;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;

/// <summary>
/// Sets the printer a department's kitchen tickets reach (<see cref="DepartmentDto.PrinterId"/>),
/// and optionally repeats the kitchen slip on receipt paper.
/// </summary>
public partial record SetDepartmentPrinterCommand(
    Guid DepartmentId,
    Guid? PrinterId,
    bool AlsoKitchenSlip = false) : IRequest<DepartmentDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Moving a department's printer is a branch setting, so it needs the branch-management
    /// permission and not a printing one.
    /// </summary>
    string IRequirePermission.RequiredPermission => "branches:manage";
    /// <summary>
    /// Without the Printing feature the command is refused, even when the caller holds the
    /// permission.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Printing";
}
