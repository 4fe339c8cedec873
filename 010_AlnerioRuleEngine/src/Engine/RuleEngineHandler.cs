using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Conditions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// Notification handler that evaluates and executes matching business rules.
/// Registered as INotificationHandler&lt;IRuleEvent&gt; so it fires for every rule event.
/// </summary>
public  class RuleEngineHandler : INotificationHandler<IRuleEvent>
{
    // Upper bounds for rule cascading. A rule whose actions save an aggregate
    // that raises another event re-enters this handler. The nesting depth stops
    // any cycle through events; the per-rule repeat count stops a rule
    // re-firing on its own cascade while still letting a rule act on the same
    // event several times in one chain.
    internal const int MaxRuleRepeats = 4;
    internal const int MaxNestingDepth = 32;

    /// <summary>
    /// Why a transactional action that was not run again on startup had to be
    /// dropped: the handler declared no guarantee that making it twice is
    /// harmless.
    /// </summary>
    public const string ReplayNeedsReviewMessage =
        "Not run again after a restart: this action cannot tell whether it already ran. Check it by hand.";

    /// <summary>
    /// Error code recorded when no handler is registered for an action type.
    /// </summary>
    public const string RuleActionNoHandlerCode = "RULE_ACTION_NO_HANDLER";

    /// <summary>
    /// Why a transactional action that was not run again on startup was reported
    /// as skipped rather than re-run: it belonged to the moment of the sale.
    /// </summary>
    public const string ReplaySkippedMessage =
        "Not run again after a restart: it belonged to the moment of the sale.";

    private static readonly AsyncLocal<int> NestingDepth = new();
    private static readonly AsyncLocal<ImmutableList<Guid>> ActiveRules = new();

    /// <summary>
    /// Runs a queued rule action with the rule nesting state it was scheduled in.
    /// </summary>
    /// <remarks>
    /// These two values travel with the execution context, so they are set from
    /// the stored history for the duration of the action and restored afterwards.
    /// </remarks>
    public static async Task RunQueuedAsync(int depth, IReadOnlyList<Guid> ancestors, Guid ruleId,
        Func<Task> execute)
    {
        // Rejects stored history that could not have come from the guards in Handle: a depth
        // outside 1..MaxNestingDepth, a chain longer than the depth cap, or a chain that already
        // holds this rule MaxRuleRepeats times. Adding ruleId to such a chain would let the rule
        // run past the repeat limit.
        if (depth < 1 || depth > MaxNestingDepth || ancestors.Count > MaxNestingDepth
            || ancestors.Count(id => id == ruleId) >= MaxRuleRepeats)
        {
            // Malformed or cyclic stored history should not enable recursion.
            throw new InvalidOperationException("Invalid queued workflow recursion history.");
        }

        // The values are captured before they are replaced because AsyncLocal writes made in this
        // method stay in the caller's context. Without the restore in finally, a worker running
        // several queued actions in turn would carry one action's depth and chain into the next.
        var previousDepth = NestingDepth.Value;
        var previousRules = ActiveRules.Value;
        NestingDepth.Value = depth;
        // The rule itself is appended, so events raised by the action count this rule as running.
        // This matches what the in-memory queue stores for the same action.
        ActiveRules.Value = ancestors.ToImmutableList().Add(ruleId);
        try
        {
            await execute();
        }
        finally
        {
            NestingDepth.Value = previousDepth;
            ActiveRules.Value = previousRules;
        }
    }

    private readonly IRuleCache _ruleCache;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<RuleEngineHandler> _logger;

    public RuleEngineHandler(
        IRuleCache ruleCache,
        IServiceProvider serviceProvider,
        ILogger<RuleEngineHandler> logger)
    {
        _ruleCache = ruleCache;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task Handle(IRuleEvent notification, CancellationToken ct)
    {
        // NestingDepth is 0 for an event raised outside any rule, so this allows MaxNestingDepth
        // nested evaluations. Events raised beyond that are dropped silently apart from the
        // warning, and nothing is recorded for them.
        if (NestingDepth.Value >= MaxNestingDepth)
        {
            _logger.LogWarning(
                "Event {EventType} raised at rule nesting depth {Depth}; not evaluating rules (loop guard)",
                notification.EventType, NestingDepth.Value);
            return;
        }

        // The increment lives in an AsyncLocal, so it is seen only by this call and the work it
        // awaits, such as saves made by actions, and never by unrelated requests. The decrement in
        // finally keeps the count balanced when a refusal exception escapes.
        NestingDepth.Value++;
        try
        {
            await HandleCoreAsync(notification, ct);
        }
        finally
        {
            NestingDepth.Value--;
        }
    }

    private async Task HandleCoreAsync(IRuleEvent notification, CancellationToken ct)
    {
        var rules = await _ruleCache.GetRulesAsync(notification.TenantId, notification.EventType, ct);
        if (rules.Count == 0)
            return;

        var candidates = new List<CachedRule>();
        var ruleChain = ActiveRules.Value ?? ImmutableList<Guid>.Empty;
        foreach (var rule in rules)
        {
            // The chain holds one entry per enclosing execution of a rule. With MaxRuleRepeats at
            // 4, a rule that is already in the chain four times is skipped, but other rules on the
            // same event still run.
            var repeats = ruleChain.Count(id => id == rule.RuleId);
            if (repeats >= MaxRuleRepeats)
            {
                _logger.LogWarning(
                    "Rule '{RuleName}' ({RuleId}) skipped for {EventType}: it is already running {Repeats} times in this chain (loop guard)",
                    rule.Name, rule.RuleId, notification.EventType, MaxRuleRepeats);
                continue;
            }

            if (!RuleDepartmentFilter.Matches(rule.DepartmentIds, notification.Properties))
            {
                _logger.LogDebug(
                    "Rule '{RuleName}' ({RuleId}) skipped: outside its department scope",
                    rule.Name, rule.RuleId);
                continue;
            }

            candidates.Add(rule);
        }

        if (candidates.Count == 0)
            return;

        var evaluationProperties = await EnrichAsync(notification, candidates, ct);

        var matched = new List<CachedRule>();
        foreach (var rule in candidates)
        {
            try
            {
                // A condition that throws counts as not matched. The error is logged and the
                // remaining rules are still evaluated.
                if (ConditionEvaluator.Evaluate(rule.Condition, evaluationProperties))
                {
                    matched.Add(rule);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error evaluating conditions for rule '{RuleName}' ({RuleId})",
                    rule.Name, rule.RuleId);
            }
        }

        if (matched.Count == 0)
            return;

        // Total is the full count from the cache, including rules dropped by the loop guard or the
        // department filter, so 2/5 can mean only two of the five rules were candidates.
        _logger.LogInformation(
            "Event {EventType} for tenant {TenantId}: {Matched}/{Total} rules matched",
            notification.EventType, notification.TenantId, matched.Count, rules.Count);

        var transactional = new List<(CachedRuleAction Action, CachedRule Rule)>();
        var fireAndForget = new List<(CachedRuleAction Action, CachedRule Rule)>();
        // A replay applies only to the outermost event; while it is active every
        // action runs in the transactional phase.
        var replay = NestingDepth.Value == 1
            ? _serviceProvider.GetService<RuleReplay>() is { Active: true } r ? r : null
            : null;
        foreach (var rule in matched)
        {
            foreach (var action in rule.Actions)
            {
                // During a replay, fire-and-forget actions are not queued again. They pass through
                // the replay check below together with the transactional ones.
                if (replay != null)
                {
                    transactional.Add((action, rule));
                }
                else if (string.Equals(action.ExecutionMode, "FireAndForget", StringComparison.OrdinalIgnoreCase))
                {
                    // A handler that declares the work must finish before the caller
                    // returns, or one that cannot be resolved, turns the action back
                    // into a transactional one.
                    bool requiresSync;
                    try
                    {
                        // When no handler is registered the result is null, so the action stays
                        // fire-and-forget and the missing handler shows up as a failure when it
                        // runs. A resolution that throws moves the action into the synchronous
                        // path, where the same lookup is caught and recorded.
                        requiresSync = _serviceProvider.GetKeyedService<IRuleActionHandler>(action.ActionType)
                            ?.RequiresSynchronousExecution ?? false;
                    }
                    catch
                    {
                        requiresSync = true;
                    }
                    if (requiresSync)
                    {
                        // Because the copy is marked Transactional, the recorded outcome shows how
                        // the action actually ran rather than how it was configured.
                        transactional.Add((action with { ExecutionMode = "Transactional" }, rule));
                    }
                    else
                    {
                        fireAndForget.Add((action, rule));
                    }
                }
                else
                {
                    transactional.Add((action, rule));
                }
            }
        }

        // Execute Transactional actions in order
        var abortedRuleIds = new HashSet<Guid>();
        var runs = new Dictionary<Guid, RuleRun>();
        // Before a save, a unit of work wraps the transactional actions, so that a
        // stopping failure is rolled back and turned into a refusal on the notification.
        IRuleUnitOfWorkScope? unit = null;
        // A unit is opened only before a save, outside a replay, and only when at least one action
        // can stop its rule. If every action has ContinueOnError set, nothing can be refused, so
        // no transaction is needed.
        if (notification is IBeforeSaveRuleEvent && replay == null &&
            transactional.Any(x => !x.Action.ContinueOnError))
        {
            var unitOfWork = _serviceProvider.GetService<IRuleUnitOfWork>();
            if (unitOfWork != null)
            {
                unit = await unitOfWork.BeginAsync(ct);
            }
        }
        (Exception Cause, CachedRule Rule, CachedRuleAction Action)? refusal = null;
        foreach (var (action, rule) in transactional)
        {
            // A RuleRun is created for every rule that reaches this loop, even one whose actions
            // are all skipped, so the recorder sees an entry for each matched rule with
            // transactional actions.
            if (!runs.TryGetValue(rule.RuleId, out var run))
            {
                run = new RuleRun(rule);
                runs[rule.RuleId] = run;
            }

            // When a rule has stopped, its later actions are still listed as Skipped rather than
            // left out, so the record shows the full action list.
            if (abortedRuleIds.Contains(rule.RuleId))
            {
                run.Add(new RuleActionOutcome(action.ActionType, action.ExecutionMode, "Skipped", 0));
                continue;
            }
            var sw = Stopwatch.StartNew();
            try
            {
                var handler = _serviceProvider.GetKeyedService<IRuleActionHandler>(action.ActionType);
                if (handler == null)
                {
                    // A missing handler counts as a dispatch failure in the same way as an
                    // exception, and it also stops the rule unless ContinueOnError is set.
                    _serviceProvider.GetService<RuleDispatchFailures>()?.Record();
                    _logger.LogWarning(
                        "No handler registered for action type '{ActionType}' (rule '{RuleName}')",
                        action.ActionType, rule.Name);
                    run.Add(new RuleActionOutcome(action.ActionType, action.ExecutionMode, "Failed", 0,
                        NoHandlerMessage(action.ActionType), RuleActionNoHandlerCode));
                    if (!action.ContinueOnError)
                    {
                        abortedRuleIds.Add(rule.RuleId);
                        run.Stopped = true;
                        if (unit != null)
                        {
                            refusal = (new InvalidOperationException(NoHandlerMessage(action.ActionType)), rule, action);
                            break;
                        }
                    }
                    continue;
                }

                // RerunIfRecent resolves to Rerun only when the replay reports itself as recent.
                // Otherwise it resolves to NeedsReview, so an older replay never repeats such an
                // action without a person checking it.
                var replayRequirement = handler.Replay == RuleActionReplay.RerunIfRecent
                    ? replay?.Recent == true ? RuleActionReplay.Rerun : RuleActionReplay.NeedsReview
                    : handler.Replay;
                if (replay != null && replayRequirement != RuleActionReplay.Rerun)
                {
                    var needsReview = replayRequirement == RuleActionReplay.NeedsReview;
                    if (needsReview)
                    {
                        // Entries in NeedsReview and Rerun are built as "rule name: action type",
                        // which is the form the replay uses to report what happened at startup.
                        replay.NeedsReview.Add(rule.Name + ": " + action.ActionType);
                    }
                    run.Add(new RuleActionOutcome(action.ActionType, action.ExecutionMode, "Skipped", 0,
                        needsReview ? ReplayNeedsReviewMessage : ReplaySkippedMessage));
                    continue;
                }

                var context = new RuleActionContext(notification, action.Parameters, _serviceProvider, _logger,
                    RuleId: rule.RuleId);
                var outer = ActiveRules.Value;
                // The rule is pushed onto the chain only while its handler runs, so events raised
                // by the handler see it. The chain is restored in finally so the next rule starts
                // from the outer chain even if the handler throws.
                ActiveRules.Value = (outer ?? ImmutableList<Guid>.Empty).Add(rule.RuleId);
                try
                {
                    await handler.ExecuteAsync(context, ct);
                }
                finally
                {
                    ActiveRules.Value = outer;
                }
                sw.Stop();
                // Rerun is filled only after ExecuteAsync returns, so an action that throws during
                // a replay is recorded as Failed and not reported as re-run.
                replay?.Rerun.Add(rule.Name + ": " + action.ActionType);
                run.Add(new RuleActionOutcome(action.ActionType, action.ExecutionMode,
                    context.SkipReason == null ? "Success" : "Skipped", (int)sw.ElapsedMilliseconds,
                    null, null, context.SkipReason));
                _logger.LogDebug(
                    "Transactional action '{ActionType}' for rule '{RuleName}' completed in {ElapsedMs}ms",
                    action.ActionType, rule.Name, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                _serviceProvider.GetService<RuleDispatchFailures>()?.Record();
                run.Add(new RuleActionOutcome(action.ActionType, action.ExecutionMode, "Failed",
                    (int)sw.ElapsedMilliseconds, ex.Message, RuleActionErrors.CodeOf(ex)));
                _logger.LogError(ex,
                    "Transactional action '{ActionType}' failed for rule '{RuleName}' after {ElapsedMs}ms",
                    action.ActionType, rule.Name, sw.ElapsedMilliseconds);

                if (!action.ContinueOnError)
                {
                    _logger.LogWarning(
                        "ContinueOnError=false; skipping remaining actions for rule '{RuleName}'",
                        rule.Name);
                    abortedRuleIds.Add(rule.RuleId);
                    run.Stopped = true;
                    // Inside a unit of work a stopping failure rolls it back and
                    // surfaces as a refusal.
                    if (unit != null)
                    {
                        // The loop breaks at once, so later actions of every rule are neither run
                        // nor recorded. The recorded runs list only what was tried before the
                        // refusal.
                        refusal = (ex, rule, action);
                        break;
                    }
                }
            }
        }

        if (refusal is (var cause, var refused, var refusedAction))
        {
            // The rollback comes before any recording, so the record of the refusal is not written
            // inside the rolled-back transaction.
            await unit!.RollbackAsync(ct);
            await unit.DisposeAsync();
            // Actions that succeeded inside the rolled-back unit are reported as rolled back.
            foreach (var run in runs.Values)
            {
                run.RollBack();
            }
            // refused.RuleId is always present in runs, because the run for a rule is created
            // before any of its actions execute.
            runs[refused.RuleId].Refused = true;
            var refusalRecorder = _serviceProvider.GetService<IRuleExecutionRecorder>();
            if (refusalRecorder != null)
            {
                await refusalRecorder.RecordAsync(notification, runs.Values.Select(r => r.ToRecord()).ToList(), ct);
            }
            // The exception is thrown after recording, so the caller's save fails while the
            // outcome is still stored. Fire-and-forget actions of every rule are dropped and never
            // queued.
            throw new RuleActionRefusedException(RuleActionErrors.CodeOf(cause),
                refused.Name, refusedAction.ActionType, cause);
        }

        if (unit != null)
        {
            // The commit happens before fire-and-forget actions are queued, so deferred work is
            // never scheduled for changes that are later rolled back.
            await unit.CommitAsync(ct);
            await unit.DisposeAsync();
        }

        // Actions from a rule that stopped are skipped before dispatch, so the fire-and-forget
        // items from that rule still in the list are dropped rather than run.
        foreach (var skipped in fireAndForget.Where(x => abortedRuleIds.Contains(x.Rule.RuleId)).ToList())
        {
            runs[skipped.Rule.RuleId].Add(new RuleActionOutcome(skipped.Action.ActionType,
                skipped.Action.ExecutionMode, "Skipped", 0));
        }
        // Fire-and-forget actions of a stopped rule are recorded as Skipped in that rule's run.
        // The run always exists, because a rule can only be aborted through its transactional
        // actions.
        fireAndForget.RemoveAll(x => abortedRuleIds.Contains(x.Rule.RuleId));

        if (runs.Count > 0)
        {
            var recorder = _serviceProvider.GetService<IRuleExecutionRecorder>();
            if (recorder != null)
            {
                await recorder.RecordAsync(
                    notification, runs.Values.Select(r => r.ToRecord()).ToList(), ct);
            }
        }

        // Execute FireAndForget actions durably when the host registers a queue.
        // Hosts that do not still get a best-effort in-memory queue, which is lost
        // on restart and therefore not a correctness guarantee.
        if (fireAndForget.Count > 0)
        {
            var consequenceQueue = _serviceProvider.GetService<IDurableRuleActionQueue>();
            if (consequenceQueue != null)
            {
                // Each rule is hashed as serialized JSON, so a queued action carries a fingerprint
                // of the rule as it was when queued. Rules with several queued actions are hashed
                // only once.
                var revisions = fireAndForget
                    .Select(x => x.Rule)
                    .DistinctBy(x => x.RuleId)
                    .ToDictionary(x => x.RuleId,
                        r => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                            JsonSerializer.SerializeToUtf8Bytes(r))));
                var queued = fireAndForget.Select(x => new QueuedRuleAction(
                    x.Rule.RuleId, x.Rule.Name, x.Action.ActionId, x.Action.ActionType,
                    x.Action.Parameters.Clone(), revisions[x.Rule.RuleId])).ToList();
                try
                {
                    // The depth and chain are stored without this rule, because RunQueuedAsync
                    // appends ruleId when the action runs.
                    await consequenceQueue.EnqueueAsync(notification, queued, NestingDepth.Value,
                        (ActiveRules.Value ?? ImmutableList<Guid>.Empty).ToArray(), ct);
                }
                catch
                {
                    _serviceProvider.GetService<RuleDispatchFailures>()?.Record();
                    // The failure is counted and then rethrown, so the event's publisher sees that
                    // durable queuing failed. By this point the transactional results have already
                    // been recorded.
                    throw;
                }
                // Return here so that the in-memory queue is never used as well when a durable
                // queue exists.
                return;
            }

            var queue = _serviceProvider.GetService<IBackgroundActionQueue>();
            if (queue != null)
            {
                foreach (var (action, rule) in fireAndForget)
                {
                    var actionType = action.ActionType;
                    var executionMode = action.ExecutionMode;
                    var actionParams = action.Parameters;
                    var ruleId = rule.RuleId;
                    var ruleName = rule.Name;
                    var ruleEventType = rule.EventType;
                    var eventSnapshot = notification; // captured for closure
                    // Background work carries the cascade state it was scheduled in,
                    // so the loop guard still applies to the events it raises.
                    var queuedAtDepth = NestingDepth.Value;
                    // The queued chain already includes the rule, unlike the durable path, so
                    // events raised by this action count it toward MaxRuleRepeats.
                    var queuedChain = (ActiveRules.Value ?? ImmutableList<Guid>.Empty).Add(rule.RuleId);
                    queue.Enqueue(async (sp, cancelToken) =>
                    {
                        // Both values are set but not restored. They apply to whatever the queue
                        // runs in this execution context, not to the request that queued the work.
                        NestingDepth.Value = queuedAtDepth;
                        ActiveRules.Value = queuedChain;
                        var sw = Stopwatch.StartNew();
                        RuleActionOutcome outcome;
                        try
                        {
                            // Prepare the scope for the event before resolving the handler.
                            var scopeInit = sp.GetService<IRuleEventScopeInitializer>();
                            if (scopeInit != null)
                                await scopeInit.InitializeAsync(sp, eventSnapshot, cancelToken);

                            var handler = sp.GetKeyedService<IRuleActionHandler>(actionType);
                            if (handler == null)
                            {
                                sp.GetRequiredService<ILoggerFactory>()
                                    .CreateLogger("RuleEngine")
                                    .LogWarning(
                                        "No handler for fire-and-forget action type '{ActionType}'",
                                        actionType);
                                outcome = new RuleActionOutcome(actionType, executionMode, "Failed", 0,
                                    NoHandlerMessage(actionType), RuleActionNoHandlerCode);
                            }
                            else
                            {
                                var bgLogger = sp.GetRequiredService<ILoggerFactory>()
                                    .CreateLogger("RuleAction." + actionType);
                                var context = new RuleActionContext(
                                    eventSnapshot, actionParams, sp, bgLogger, RuleId: ruleId);
                                await handler.ExecuteAsync(context, cancelToken);
                                // The in-memory path ignores SkipReason and records every
                                // completed action as Success.
                                outcome = new RuleActionOutcome(actionType, executionMode, "Success",
                                    (int)sw.ElapsedMilliseconds);
                            }
                        }
                        catch (Exception ex)
                        {
                            outcome = new RuleActionOutcome(actionType, executionMode, "Failed",
                                (int)sw.ElapsedMilliseconds, ex.Message, RuleActionErrors.CodeOf(ex));
                            sp.GetRequiredService<ILoggerFactory>()
                                .CreateLogger("RuleEngine")
                                .LogError(ex,
                                    "Fire-and-forget action '{ActionType}' failed for rule '{RuleName}'",
                                    actionType, ruleName);
                        }
                        // Record the outcome so a fire-and-forget action is visible like a transactional one.
                        var recorder = sp.GetService<IRuleExecutionRecorder>();
                        if (recorder != null)
                        {
                            var ok = outcome.Status == "Success";
                            // The trailing false, false mark the record as neither stopped nor
                            // refused, because a deferred action cannot halt its rule or refuse a
                            // save.
                            await recorder.RecordAsync(eventSnapshot,
                                [new RuleExecutionRecord(ruleId, ruleName, ruleEventType, ok, [outcome],
                                    ok ? null : outcome.Error, outcome.DurationMs, false, false)],
                                cancelToken);
                        }
                    });
                }

                _logger.LogDebug(
                    "Queued {Count} fire-and-forget actions",
                    fireAndForget.Count);
            }
            else
            {
                _logger.LogWarning(
                    "IBackgroundActionQueue not registered; {Count} fire-and-forget actions were skipped",
                    fireAndForget.Count);
            }
        }
    }

    /// <summary>
    /// Makes the properties of related records available to conditions, once per event.
    /// A source advertises the tokens its properties fall under; it is loaded only when a
    /// candidate rule's condition refers to one of them, so the read is paid for only by the rules
    /// that ask the question.
    /// </summary>
    /// <remarks>
    /// A source that fails is logged, and the conditions referring to its properties read them as unset.
    /// </remarks>
    private async Task<IReadOnlyDictionary<string, object>> EnrichAsync(
        IRuleEvent evt, IReadOnlyCollection<CachedRule> rules, CancellationToken ct)
    {
        IReadOnlyList<IRuleConditionPropertySource> sources;
        try
        {
            sources = _serviceProvider.GetServices<IRuleConditionPropertySource>().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Condition sources could not be resolved for {EventType}; their conditions read as unset",
                evt.EventType);
            return evt.Properties;
        }

        Dictionary<string, object>? merged = null;
        foreach (var source in sources)
        {
            // Tokens are matched against the raw condition JSON as quoted strings, so "x" matches
            // only the exact JSON string value "x" and not a longer token that contains it.
            // Matching is done on text, not by reading the structure, so a token appearing
            // anywhere in the condition triggers a load.
            var needles = source.TriggerTokens.Select(t => "\"" + t + "\"").ToArray();
            if (!rules.Any(r => r.Condition.ValueKind == JsonValueKind.Object
                && needles.Any(n => r.Condition.GetRawText().Contains(n, StringComparison.Ordinal))))
                continue;
            try
            {
                var values = await source.LoadAsync(evt, ct);
                // The event's properties are copied only when the first source loads. With no
                // source loaded, the event's dictionary is returned as it is.
                merged ??= new Dictionary<string, object>(evt.Properties);
                foreach (var (path, value) in values)
                    merged[path] = value;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Condition source {Type} failed for {EventType}; its conditions read as unset",
                    source.ConditionType, evt.EventType);
            }
        }

        return merged ?? evt.Properties;
    }

    private static string NoHandlerMessage(string actionType) =>
        $"No handler is registered for action '{actionType}'; the action did not run.";

    private sealed class RuleRun(CachedRule rule)
    {
        private readonly List<RuleActionOutcome> _actions = [];

        public bool Stopped { get; set; }
        public bool Refused { get; set; }

        public void Add(RuleActionOutcome outcome) => _actions.Add(outcome);

        public void RollBack()
        {
            for (var index = 0; index < _actions.Count; index++)
            {
                if (_actions[index].Status == "Success")
                    _actions[index] = _actions[index] with { Status = "RolledBack" };
            }
        }

        public RuleExecutionRecord ToRecord()
        {
            // A rule counts as successful only when none of its outcomes is Failed. The error text
            // comes from the first failure, in the form "ActionType: message".
            var failure = _actions.FirstOrDefault(a => a.Status == "Failed");
            return new RuleExecutionRecord(rule.RuleId, rule.Name, rule.EventType, failure == null,
                _actions, failure == null ? null : failure.ActionType + ": " + failure.Error,
                _actions.Sum(a => a.DurationMs), Stopped, Refused);
        }
    }
}
