using System.Text.Json;
using System.Text.Json.Serialization;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Import;

/// <summary>What a draft remembers about one commit of one row, so a repeated
/// commit cannot apply the same to-be-counted change twice.</summary>
public sealed record ImportRowOutcome(string Result, Guid? RecordId, Guid? ItemId = null);
