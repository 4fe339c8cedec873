/*
 * Applies one status report to a print job. The handler loads the job by id and, if a terminal is
 * named, checks that the job belongs to it. It then copies the status and error text onto the job,
 * stamps a time or counts a retry depending on the status, and saves. A missing job or a terminal
 * mismatch is logged as a warning and dropped without throwing, so the caller sees no error.
 */
using Alnerio.Application.Common.Behaviors;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using FluentValidation;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Commands;

public record UpdatePrintJobStatusCommand(
    Guid PrintJobId,
    string Status,
    string? ErrorMessage,
    string? TerminalId = null) : IRequest, IAnonymousRequest;

public class UpdatePrintJobStatusCommandHandler : IRequestHandler<UpdatePrintJobStatusCommand>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdatePrintJobStatusCommandHandler> _logger;

    public UpdatePrintJobStatusCommandHandler(ITenantDbContext db, ILogger<UpdatePrintJobStatusCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task Handle(UpdatePrintJobStatusCommand request, CancellationToken ct)
    {
        var job = await _db.PrintJobs
            .FirstOrDefaultAsync(j => j.Id == request.PrintJobId, ct);

        if (job == null)
        {
            _logger.LogWarning("Print job {PrintJobId} not found for status update", request.PrintJobId);
            return;
        }

        // A null TerminalId skips this check. Otherwise the job's terminal must match, ignoring
        // case, so a job with no terminal set is refused for any named terminal.
        if (request.TerminalId != null && !string.Equals(job.TerminalId, request.TerminalId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Print job {PrintJobId} status update refused: the job is not addressed to terminal {TerminalId}",
                request.PrintJobId, request.TerminalId);
            return;
        }

        job.Status = request.Status;
        // This is overwritten on every update, so a report with a null ErrorMessage clears any
        // earlier error.
        job.ErrorMessage = request.ErrorMessage;

        // These comparisons are exact and case-sensitive. Any other status changes only Status and
        // ErrorMessage.
        if (request.Status == "Completed")
        {
            job.CompletedAt = DateTime.UtcNow;
        }
        else if (request.Status == "Failed")
        {
            // Each Failed report adds one, so a job at RetryCount 2 that is reported Failed again
            // goes to 3.
            job.RetryCount += 1;
        }
        else if (request.Status == "Sent")
        {
            job.SentAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Print job {PrintJobId} status updated to {Status}", request.PrintJobId, request.Status);
    }
}

public class UpdatePrintJobStatusCommandValidator : AbstractValidator<UpdatePrintJobStatusCommand>
{
    public UpdatePrintJobStatusCommandValidator()
    {
        RuleFor(x => x.PrintJobId).NotEmpty().WithMessage("Print job ID is required.");
        // The error code attaches only to the membership check, not to the empty-status failure.
        RuleFor(x => x.Status).NotEmpty().WithMessage("Status is required.")
            .Must(s => PrintJobStatuses.All.Contains(s))
            .WithMessage($"Status must be one of: {string.Join(", ", PrintJobStatuses.All)}.")
            .WithErrorCode("PRINT_JOB_STATUS_INVALID");
    }
}
