using System.Text.Json.Serialization;
using Alnerio.Domain.Shifts;

namespace Alnerio.Api.Endpoints
{
  /// <summary>Payload for renaming a branch.</summary>
  public record UpdateBranchRequest(string Name);

  /// <summary>Payload for setting the shift scope of a branch.</summary>
  public record SetBranchShiftScopeRequest(
      [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))] ShiftScope Scope);

  /// <summary>Payload for renaming a store.</summary>
  public record RenameStoreRequest(string Name);

  /// <summary>Payload for making a store the selling store.</summary>
  public record SetSellingStoreRequest(bool Confirm = false);
}
