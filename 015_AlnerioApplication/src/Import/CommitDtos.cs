/*
 * Defines the command that commits an import draft at a given revision and names the permissions
 * it accepts. A validator checks the command's request id and mode.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Import;

public sealed record CommitImportDraftCommand(
    Guid DraftId,
    int Revision,
    string RequestId,
    string Mode) : IRequest<ImportCommitResultDto>,
    IRequireAnyPermission,
    IAuditableCommand
{
    /// <summary>
    /// This explicit implementation compiles only because IRequireAnyPermission extends
    /// IRequirePermission. It names catalog:create alone.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:create";

    /// <summary>
    /// Each read allocates a new four-element array.
    /// </summary>
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => new[]
    {
        "catalog:create", "catalog:edit",
        "inventory:manage", "inventory:receive"
    };
}

public sealed class CommitImportDraftCommandValidator : AbstractValidator<CommitImportDraftCommand>
{
    public CommitImportDraftCommandValidator()
    {
        RuleFor(x => x.RequestId).NotEmpty().MaximumLength(64);
        RuleFor(x => x.Mode)
            .Must(m => m is "all" or "ready")
            .WithErrorCode("IMPORT_COMMIT_MODE_INVALID");
    }
}
