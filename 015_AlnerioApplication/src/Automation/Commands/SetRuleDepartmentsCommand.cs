/*
 * Carries a request to set a rule's target departments, gated on the settings:manage permission,
 * with a FluentValidation validator that rejects an empty rule id or a missing department list.
 */
using FluentValidation;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Sets a rule's target-departments scope to the given set of department ids.
/// </summary>
public partial record SetRuleDepartmentsCommand(Guid RuleId, List<Guid> DepartmentIds)
    : IRequest<RuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class SetRuleDepartmentsCommandValidator : AbstractValidator<SetRuleDepartmentsCommand>
{
    public SetRuleDepartmentsCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.RuleId).NotEmpty();
        // Only null is rejected; an empty list passes validation.
        RuleFor(x => x.DepartmentIds).NotNull();
    }
}
