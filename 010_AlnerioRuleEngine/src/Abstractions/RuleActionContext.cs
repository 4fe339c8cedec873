using System;
using System.Text.Json;
using Alnerio.Domain.Common;
using Microsoft.Extensions.Logging;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Context available to rule action handlers during execution.
/// </summary>
public record RuleActionContext(
    IRuleEvent Event,
    JsonElement Parameters,
    IServiceProvider Services,
    ILogger Logger,
    Guid? RuleId = null
)
{
    /// <summary>
    /// Stays null unless a handler calls Skip; a later call overwrites the earlier reason code.
    /// </summary>
    public string? SkipReason { get; private set; }

    /// <summary>
    /// Handlers MAY call this for an expected domain no-op. The reason code is kept
    /// in <see cref="SkipReason"/>.
    /// </summary>
    public void Skip(string reasonCode) => SkipReason = reasonCode;
}
