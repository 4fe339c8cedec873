using System.Text.Json;

namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// A rule action queued for asynchronous execution, carrying the hash of
/// the rule snapshot it was taken from.
/// </summary>
public sealed record QueuedRuleAction(
    Guid RuleId,
    string RuleName,
    Guid ActionId,
    string ActionType,
    JsonElement Parameters,
    string RuleSnapshotHash);
