/*
 * Defines the create, update and delete requests for tenant status groups, each gated on the same
 * settings permission and marked auditable. Create and update share one input validator, so both
 * enforce identical rules on names, ticket types, statuses and transitions. Creation passes the
 * validated input straight to the store, which produces the returned group.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.StatusGroups;

public record CreateTicketStatusGroupCommand(TicketStatusGroupInput Group)
    : IRequest<TicketStatusGroupDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public record UpdateTicketStatusGroupCommand(Guid StatusGroupId, TicketStatusGroupInput Group)
    : IRequest<TicketStatusGroupDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";

    public int? HeldTicketsAffected { get; set; }
}

public record DeleteTicketStatusGroupCommand(Guid StatusGroupId)
    : IRequest<bool>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class TicketStatusGroupInputValidator : AbstractValidator<TicketStatusGroupInput>
{
    public const int MaxStates = 30;

    public TicketStatusGroupInputValidator()
    {
        RuleFor(x => x.NameAr).NotEmpty().MaximumLength(100);
        RuleFor(x => x.NameEn).NotEmpty().MaximumLength(100);

        // A group that applies to nothing could never be matched to a ticket, and a
        // group with no initial status could never receive one, so both are refused.
        RuleFor(x => x.TicketTypeIds)
            .Must(ids => ids is not null && ids.Count > 0)
            .WithErrorCode("STATUS_GROUP_TICKET_TYPE_REQUIRED")
            .WithMessage("A status group applies to at least one ticket type.");

        // Null entries are skipped when counting, so the list must hold exactly one initial
        // status; two initial statuses give a count of 2 and fail, and a null list fails here too.
        RuleFor(x => x.States)
            .Must(states => states is not null && states.Count(s => s is not null && s.IsInitial) == 1)
            .WithErrorCode("TICKET_STATUS_INITIAL_REQUIRED")
            .WithMessage("A status group has exactly one initial status.");
        // A null list passes this rule because the rule above already reports it; only the status
        // marked initial must be active, while other statuses may be hidden.
        RuleFor(x => x.States)
            .Must(states => states is null || states.All(s => s is null || !s.IsInitial || s.IsActive))
            .WithErrorCode("TICKET_STATUS_INITIAL_HIDDEN")
            .WithMessage("The initial status cannot be hidden.");
        // The limit is inclusive: 30 statuses pass and 31 fail.
        RuleFor(x => x.States)
            .Must(states => states is null || states.Count <= MaxStates)
            .WithErrorCode("STATUS_GROUP_TOO_MANY_STATES")
            .WithMessage("A status group has at most 30 statuses.");
        // Null entries are reported here, which is why the list-level predicates above tolerate
        // them instead of throwing.
        RuleForEach(x => x.States).NotNull().ChildRules(state =>
        {
            state.RuleFor(i => i.MoneyEffect).IsInEnum();
        });
        // An empty transition list is accepted; only a missing list or null entries are refused.
        RuleFor(x => x.Transitions).NotNull();
        RuleForEach(x => x.Transitions).NotNull();
    }
}

public class CreateTicketStatusGroupCommandValidator : AbstractValidator<CreateTicketStatusGroupCommand>
{
    public CreateTicketStatusGroupCommandValidator()
    {
        // NotNull reports a missing group, since the nested input rules cannot run without one.
        RuleFor(x => x.Group).NotNull().SetValidator(new TicketStatusGroupInputValidator());
    }
}

public class UpdateTicketStatusGroupCommandValidator : AbstractValidator<UpdateTicketStatusGroupCommand>
{
    public UpdateTicketStatusGroupCommandValidator()
    {
        RuleFor(x => x.Group).NotNull().SetValidator(new TicketStatusGroupInputValidator());
    }
}

public class CreateTicketStatusGroupCommandHandler : IRequestHandler<CreateTicketStatusGroupCommand, TicketStatusGroupDto>
{
    private readonly TicketStatusGroupStore _store;

    public CreateTicketStatusGroupCommandHandler(TicketStatusGroupStore store)
    {
        _store = store;
    }

    public Task<TicketStatusGroupDto> Handle(CreateTicketStatusGroupCommand request, CancellationToken ct)
    {
        return _store.CreateAsync(request.Group, ct);
    }
}
