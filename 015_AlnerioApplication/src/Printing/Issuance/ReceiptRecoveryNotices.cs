using Alnerio.Application.Notifications;
using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>The error-message prefixes a receipt recovery looks for on a dead job.</summary>
public static class PrintErrorPrefix
{
    /// <summary>The job was printed at another terminal than the one it was meant for.</summary>
    public const string WrongTerminal = "WRONG_TERMINAL";
}

/// <summary>A bell for one user.</summary>
public sealed record UserNotificationRule(Guid UserId, UserNotification Notification);

/// <summary>The bells a receipt recovery rings, addressed to the user who issued the receipt.</summary>
public static class UserNotificationRules
{
    public const string Source = "printing";

    /// <summary>The receipt's copy went to the wrong terminal: its receiver is asked to print it.</summary>
    public static UserNotificationRule ReprintContributionRequested(ReceiptIssuance issuance)
        => new(issuance.UserId, new UserNotification(
            LocalizedNotification.Encode("receiptReprintRequested", new Dictionary<string, object?>
            {
                ["issuanceId"] = issuance.Id,
                ["ticketId"] = issuance.TicketId,
            }),
            "warning",
            Source));

    /// <summary>The receipt's delivery was cancelled, with the queued copies that were dropped.</summary>
    public static UserNotificationRule DeliveryReconciled(ReceiptIssuance issuance, int casualties, string? outcome)
        => new(issuance.UserId, new UserNotification(
            LocalizedNotification.Encode("receiptDeliveryReconciled", new Dictionary<string, object?>
            {
                ["issuanceId"] = issuance.Id,
                ["ticketId"] = issuance.TicketId,
                ["casualties"] = casualties,
                ["outcome"] = outcome,
            }),
            "info",
            Source));

    /// <summary>Sends the bell to its user.</summary>
    public static Task SendAsync(this IUserNotificationService notifications, UserNotificationRule rule, CancellationToken ct)
        => notifications.SendToUserAsync(rule.UserId, rule.Notification, ct);
}
