/*
 * Contract exposing settable creation and modification times and who made each.
 */
namespace Alnerio.Domain.Common.Interfaces;

public interface IAuditable
{
    DateTime CreatedAt { get; set; }
    string? CreatedBy { get; set; }
    DateTime? ModifiedAt { get; set; }
    string? ModifiedBy { get; set; }
}
