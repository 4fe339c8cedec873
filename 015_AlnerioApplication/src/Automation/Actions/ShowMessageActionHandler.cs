using Alnerio.Application.Notifications;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// <c>ShowMessage</c> rule action — delivers a UI alert to the operator through
/// <see cref="IUserNotificationService"/>.
///
/// <para><b>Parameters</b> (from the action's JSON): <c>message</c> (required, the
/// alert text) and <c>severity</c> (optional, default <c>"info"</c>, one of
/// <c>info</c> / <c>warning</c> / <c>error</c>).</para>
///
/// <para><b>Delivery reach.</b> The notification is routed by <c>event.UserId</c>
/// alone and is <i>not</i> scoped to a device/unit/store, so the alert reaches every
/// device the operator is signed in on.</para>
/// </summary>
public class ShowMessageActionHandler : IRuleActionHandler
{
    public string ActionType => "ShowMessage";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.FireAndForget;
    public RuleActionReplay Replay => RuleActionReplay.RerunIfRecent;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // A missing or null message becomes empty and is skipped below, while a non-string message
        // makes GetString throw.
        var message = "";
        var severity = "info";
        if (context.Parameters.TryGetProperty("message", out var messageElement))
            message = messageElement.GetString() ?? "";
        if (context.Parameters.TryGetProperty("severity", out var severityElement))
        {
            var s = severityElement.GetString();
            // Any unrecognised severity, including different casing such as "Warning", silently
            // falls back to "info" rather than skipping.
            if (s is "info" or "warning" or "error")
                severity = s;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            context.Logger.LogWarning("ShowMessage action skipped — empty message");
            context.Skip("RULE_MESSAGE_REQUIRED");
            return;
        }

        var notificationService = context.Services.GetRequiredService<IUserNotificationService>();
        var notification = new UserNotification(message, severity, "");

        await notificationService.SendToUserAsync(context.Event.UserId, notification, ct);

        context.Logger.LogInformation("ShowMessage sent to user {UserId}: [{Severity}] {Message}",
            context.Event.UserId, severity, message);
    }
}
