using System.Linq.Expressions;
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

// Self-service password change for the authenticated caller. Require-current-password
// gate prevents a stolen JWT from quietly rotating the password (otherwise the attacker
// could lock the real user out and erase audit). On success, force-revokes all other active
// sessions of that user — current session id may opt to stay signed in (avoid logging out the
// requester who initiated the change).
// The request record (with its audit marker and the server-bound SessionId) is declared in ChangePasswordCommand.cs.
public partial record ChangePasswordCommand;

/// <summary>
/// Rules run before the handler; a request that fails any of them never reaches the hash check or
/// the session revocation.
/// </summary>
public class ChangePasswordCommandValidator : AbstractValidator<ChangePasswordCommand>
{
    public ChangePasswordCommandValidator()
    {
        RuleFor(x => x.CurrentPassword).NotEmpty().WithMessage("Current password is required.");
        RuleFor(x => x.NewPassword)
            .NotEmpty().WithMessage("New password is required.")
            .MinimumLength(8).WithMessage("New password must be at least 8 characters.")
            .Matches(@"\d").WithMessage("New password must contain at least one digit.")
            .Must((cmd, newPassword) => newPassword != cmd.CurrentPassword)
                .WithMessage("New password must differ from current password.")
            .WithErrorCode("SAME_PASSWORD");
    }
}

public class ChangePasswordCommandHandler(
    ICatalogDbContext catalogDb,
    IPasswordHasher passwordHasher,
    ICurrentTenantService tenant,
    ILogger<ChangePasswordCommandHandler> logger,
    ISessionLiveness sessions) : IRequestHandler<ChangePasswordCommand, string>
{
    public async Task<string> Handle(ChangePasswordCommand request, CancellationToken ct)
    {
        // The user comes only from the tenant context, never from the request, so a caller can
        // change no one's password but their own.
        var user = await catalogDb.Users.FirstOrDefaultAsync(u => u.Id == tenant.UserId, ct)
            ?? throw new UnauthorizedAccessException("User not found.");

        if (!passwordHasher.Verify(user.PasswordHash, request.CurrentPassword))
            throw new DomainException("INVALID_PASSWORD", "Current password is incorrect.");

        // Repeats the validator rule so the handler still refuses an unchanged password if it is
        // called without validation.
        if (request.CurrentPassword == request.NewPassword)
            throw new DomainException("SAME_PASSWORD", "New password must differ from current password.");

        user.PasswordHash = passwordHasher.Hash(request.NewPassword);

        // With no SessionId every active refresh token is revoked, including the caller's own;
        // with one, that token alone stays active.
        var keepSessionId = request.SessionId;
        var otherSessions = await catalogDb.RefreshTokens
            .Where(t => t.UserId == user.Id && t.RevokedAt == null
                        && (keepSessionId == null || t.Id != keepSessionId))
            .ToListAsync(ct);

        var now = DateTime.UtcNow;
        foreach (var t in otherSessions)
            t.RevokedAt = now;

        // The new hash and all revocations are saved in one call, so a failed save leaves both the
        // old password and the old sessions in place.
        await catalogDb.SaveChangesAsync(ct);

        // Drop the user's session liveness state as well.
        sessions.ForgetUser(user.Id);

        logger.LogInformation(
            "User {UserId} changed their password; revoked {Count} other session(s)",
            user.Id, otherSessions.Count);

        return "Password changed successfully.";
    }
}
