using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Settings.Services;
using Alnerio.Application.Stock.Services;
using Alnerio.Domain.POS;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Stock;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Creates a ticket for the current tenant and user, retrying with a fresh ticket number when the
/// save collides on an existing one.
/// </summary>
public class CreateTicketCommandHandler : IRequestHandler<CreateTicketCommand, TicketDto>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    private readonly ITicketRepository _ticketRepository;
    private readonly ITicketNumberAllocator _allocator;
    private readonly IPublisher _publisher;
    private readonly TicketStatusInitializer _statusInitializer;
    private readonly TillWriteKeys _tillWriteKeys;
    private readonly ILogger<CreateTicketCommandHandler> _logger;

    public CreateTicketCommandHandler(
        ICurrentTenantService tenantService,
        ITenantDbContext db,
        ITicketRepository ticketRepository,
        ITicketNumberAllocator allocator,
        IPublisher publisher,
        TicketStatusInitializer statusInitializer,
        TillWriteKeys tillWriteKeys,
        ILogger<CreateTicketCommandHandler> logger)
    {
        _tenantService = tenantService;
        _db = db;
        _ticketRepository = ticketRepository;
        _allocator = allocator;
        _publisher = publisher;
        _statusInitializer = statusInitializer;
        _tillWriteKeys = tillWriteKeys;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: the department decides the ticket type, and the type decides the payment
    /// policy and whether a customer is required.
    /// </summary>
    public async Task<TicketDto> Handle(CreateTicketCommand request, CancellationToken ct)
    {
        var department = await ResolveDepartmentAsync(request, ct);
        var resolvedTypeId = await ResolveTicketTypeIdAsync(request, department, ct);

        var policy = await TicketTypePolicyResolver.ResolveAsync(
            _db, _tenantService.TenantId, resolvedTypeId,
            request.Payments.Count, ct);

        var discountApplies = await TicketHopperPricingProjection.TicketTypeHasDiscountAsync(
            _db, _tenantService.TenantId, resolvedTypeId, ct);
        // A discount on the ticket type forces a customer even when the policy itself does not
        // require one.
        var isCustomerRequired = policy.RequiresCustomer || discountApplies;
        var linkedCustomer = new LinkedCustomer(null, null);
        // The lookup runs when a customer is required or one was supplied; otherwise the ticket is
        // created without a customer link.
        if (isCustomerRequired || request.CustomerId.HasValue)
        {
            linkedCustomer = await StockLinkProjection.ResolveCustomerAsync(
                _db, _tenantService.TenantId, request.CustomerId, request.AllowDuplicateAssociate, ct);
            if (linkedCustomer.CustomerId is null)
            {
                // An unresolved customer only fails the request when one is required; an optional
                // one is logged and dropped.
                if (isCustomerRequired)
                {
                    throw new DomainException(
                        "CUSTOMER_REQUIRED",
                        policy.RequiresCustomer
                            ? "This ticket type requires the customer to be selected before payment."
                            : "A customer is required for this ticket (discount tier applies).");
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Customer {CustomerId} did not resolve — proceeding without link (duplicates possible)", request.CustomerId);
            }
        }

        // Null when the cashier has no open drawer, so the ticket carries no session id.
        var session = await MoneyDrawerManager.FindOpenForCashierAsync(_db, _tenantService.UserId, _tenantService.TenantId, ct);

        // Three attempts in total: the filter lets the third collision propagate as a
        // DbUpdateException.
        const int maxAttempts = 3;
        for (int attempt = 0; ; attempt++)
        {
            // A new number is allocated on every attempt, because the previous one was taken by
            // another ticket.
            var allocated = await _allocator.AllocateAsync(resolvedTypeId, department?.Id, request.BranchId, ct);
            // The ticket is rebuilt each pass because the change tracker is cleared after a
            // collision, which drops the earlier instance. Currency defaults to "USD" when none is
            // sent.
            var ticket = new Domain.POS.Aggregates.Ticket(
                _tenantService.TenantId,
                request.BranchId,
                resolvedTypeId,
                allocated.TicketNumber,
                request.Currency ?? "USD",
                department?.Id,
                request.Notes,
                request.DeliveryAddress,
                session?.Id,
                _tillWriteKeys.ForCreateTicket(
                    _tenantService.UserId,
                    _tenantService.TenantId,
                    request.CreateTicketToken,
                    request.BranchId,
                    resolvedTypeId));

            if (linkedCustomer.CustomerId is not null)
                ticket.SetCustomer(linkedCustomer.CustomerId.Value, linkedCustomer.Phone, linkedCustomer.Email);

            // Status and group fields may each be null; they are passed through unchanged.
            var statusRows = await _statusInitializer.GetInitialForAsync(ticket.TenantId, ticket.TicketTypeId, request.OriginStatusKey, ct);
            ticket.SetInitialStatus(
                statusId: statusRows.Status?.Id,
                statusExpectedDays: statusRows.Status?.ExpectedDays,
                statusGroupId: statusRows.Group?.Id,
                statusGroupColor: statusRows.Group?.Color,
                statusGroupExpectedDays: statusRows.Group?.ExpectedDays);

            _ticketRepository.Add(ticket);

            try
            {
                // Publishing and projection happen only after the save succeeds, so a retried
                // attempt never announces a ticket that was not stored.
                await _ticketRepository.SaveChangesAsync(ct);
                await PublishCreatedAsync(ticket, ct);
                return await StockLinkProjection.ProjectCompactDtoAsync(
                    _db, _tenantService.TenantId, ticket, ct);
            }
            catch (DbUpdateException ex) when (TicketNumberConflict.IsConflict(ex) && attempt < maxAttempts - 1)
            {
                ((Microsoft.EntityFrameworkCore.DbContext)_db).ChangeTracker.Clear();

                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Ticket number collision on {TicketNumber}, retrying (attempt {Attempt}/{Max})", allocated.TicketNumber, attempt + 1, maxAttempts);
            }
        }
    }

    /// <summary>
    /// Failures in the created event are logged and swallowed, so a rule-engine error never fails
    /// the ticket that is already saved.
    /// </summary>
    private async Task PublishCreatedAsync(Domain.POS.Aggregates.Ticket ticket, CancellationToken ct)
    {
        try
        {
            await _publisher.Publish(
                new TicketCreatedEvent(
                    ticket.Id,
                    ticket.TenantId,
                    ticket.BranchId,
                    _tenantService.UserId,
                    ticket.State,
                    ticket.Currency,
                    ticket.DepartmentId,
                    ticket.TicketTypeId,
                    false),
                ct);
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Rule engine event failed for TicketCreated {TicketId}, proceeding", ticket.Id);
        }
    }

    /// <summary>
    /// An explicit department must pass an access check. Without one, the tenant's active default
    /// department is used after its own check, or null when none exists.
    /// </summary>
    private async Task<Alnerio.Domain.Settings.Entities.Department?> ResolveDepartmentAsync(CreateTicketCommand request, CancellationToken ct)
    {
        if (request.DepartmentId is { } requestedDept)
        {
            return await UserDepartmentAccess.EnsureMayUseAsync(
                _db, _tenantService.TenantId, _tenantService.UserId, requestedDept, ct);
        }

        var defaultDept = await _db.Departments.AsNoTracking()
            .Where(d => d.TenantId == _tenantService.TenantId && d.IsDefault && d.IsActive)
            .Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct);

        return defaultDept is { } defId
            ? await UserDepartmentAccess.EnsureMayUseDefaultAsync(
                _db, _tenantService.TenantId, _tenantService.UserId, defId, ct)
            : null;
    }

    /// <summary>
    /// Resolution order: an explicitly requested department fixes the type; then an explicit type;
    /// then the default department's type; then the tenant's active default type.
    /// </summary>
    private async Task<Guid> ResolveTicketTypeIdAsync(
        CreateTicketCommand request, Alnerio.Domain.Settings.Entities.Department? department, CancellationToken ct)
    {
        // Only a department the caller named can conflict with a supplied type; a default
        // department gives way to an explicit type.
        if (department is not null && request.DepartmentId is not null)
        {
            if (request.TicketTypeId is { } supplied && supplied != department.TicketTypeId)
            {
                throw new DomainException(
                    "TICKET_TYPE_DEPARTMENT_CONFLICT",
                    "A department owns its ticket type; do not send a different one with it.");
            }

            return department.TicketTypeId;
        }

        if (request.TicketTypeId is { } explicitTypeId)
        {
            return explicitTypeId;
        }

        if (department is not null)
        {
            return department.TicketTypeId;
        }

        var defaultTypeId = await _db.TicketTypes
            .Where(tt => tt.TenantId == _tenantService.TenantId && tt.IsDefault && tt.IsActive)
            .Select(tt => (Guid?)tt.Id)
            .FirstOrDefaultAsync(ct);

        return defaultTypeId
            ?? throw new DomainException("NO_DEFAULT_TICKET_TYPE", "No default ticket type is configured. Set one in settings.");
    }
}
