namespace Alnerio.Application.Common.Time;

/// <summary>The current tenant's business calendar (time zone and day cutoff).</summary>
public interface IBusinessCalendarProvider
{
    Task<BusinessCalendar> GetAsync(CancellationToken ct);
}
