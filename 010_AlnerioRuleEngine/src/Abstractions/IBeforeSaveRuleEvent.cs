using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// A rule event raised before its changes are saved: the engine runs its stopping actions in
/// one unit of work, so a failing action refuses the save.
/// </summary>
public interface IBeforeSaveRuleEvent : IRuleEvent
{
}
