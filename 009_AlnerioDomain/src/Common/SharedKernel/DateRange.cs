/*
 * Inclusive date range whose constructor rejects a start later than the end; Contains and Overlaps
 * both count the endpoints as inside the range.
 */
namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>
/// Strongly-typed date range with validation
/// </summary>
public record DateRange
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }

    public DateRange(DateTime start, DateTime end)
    {
        if (start > end)
        {
            throw new DomainException(
                "INVALID_DATE_RANGE",
                "Start date must be before or equal to end date.");
        }

        Start = start;
        End = end;
    }

    public bool Contains(DateTime dateTime)
    {
        return dateTime >= Start && dateTime <= End;
    }

    public bool Overlaps(DateRange other)
    {
        // Ranges that only touch still overlap: one ending at 10:00 and one starting at 10:00
        // share that instant.
        return Start <= other.End && End >= other.Start;
    }
}
