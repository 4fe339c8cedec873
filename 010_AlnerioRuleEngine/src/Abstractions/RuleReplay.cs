using System.Collections.Generic;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Host-provided replay context for a rule evaluation. The <see cref="Rerun"/>
/// and <see cref="NeedsReview"/> sets list the action-type slugs each host knows
/// how to re-dispatch safely vs needs manual handling for, bucketing each
/// candidate rule's actions during a replay run.
/// </summary>
/// <remarks>
/// Handlers declare their own replay behaviour statically via
/// <see cref="IRuleActionHandler.Replay"/>; only the rule evaluation inputs
/// (these sets + <see cref="Active"/>/<see cref="Recent"/>) are request-scoped.
/// </remarks>
public sealed class RuleReplay
{
    /// <summary>
    /// True when this rule evaluation is for a replay run (any re-evaluation of
    /// an already-stored event) rather than a live/catchup run over new data.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// True when this event is recent enough to be a candidate for the
    /// retro-alert bucket.
    /// </summary>
    public bool Recent { get; set; }

    /// <summary>Action-type slugs each host confirms it can re-dispatch safely.</summary>
    public List<string> Rerun { get; } = [];

    /// <summary>Action-type slugs each host knows need manual handling.</summary>
    public List<string> NeedsReview { get; } = [];
}
