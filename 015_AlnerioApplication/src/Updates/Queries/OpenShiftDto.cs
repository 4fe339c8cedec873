using System;

namespace Alnerio.Application.Updates.Queries;

/// <summary>The single open shift, or null when none is open.</summary>
public sealed record OpenShiftDto(Guid ShiftId, string BranchName, DateTime OpenedAt);
