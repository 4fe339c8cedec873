using System;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;
namespace Alnerio.Application.Entities.Commands;
/// <summary>
/// Marks an entity <c>ready</c> by moving it from <c>FromState</c> to its type's default state.
/// Refused while an open ticket or a running session holds the entity.
/// Idempotent — an already-ready entity is a success with no write and no announcement.
/// </summary>
public partial record MarkEntityReadyCommand : IRequest<EntityInstanceDto>, IAuditableCommand;
public class MarkEntityReadyCommandValidator : AbstractValidator<MarkEntityReadyCommand>
{
    public MarkEntityReadyCommandValidator()
    {
        RuleFor(v => v.EntityInstanceId).NotEmpty();
        RuleFor(v => v.FromState).NotEmpty().MaximumLength(100);
    }
}
