namespace Alnerio.Application.Notifications;

/// <summary>
/// The areas a <see cref="LiveChangeNotification"/> names, and the event kinds that reach the
/// channel at all.
/// </summary>
/// <remarks>
/// Strings on the wire like UserNotification.Type, not an enum, so a newer server can name an
/// area an older client has never heard of and the client treats it as a nudge. The events are
/// listed rather than described: a role is a command, a workflow flag is a command, and a device
/// type changes what every device binding resolves to, so a predicate saying which events are
/// configuration would be false and silence them where it needs neither snapshots nor screens.
/// PagePermission is deliberately absent: PermissionService.ResolveAsync reads no page-permission
/// rows, so a grant change alters no answer the host computes, and every host already re-resolves
/// both permission answers after any mutating command. Revising a role's pages signals nothing.
/// </remarks>
public static class LiveChangeAreas
{
    /// <summary>
    /// New areas may be added freely because clients treat unknown ones as a nudge. Renaming an
    /// existing area is different: older clients would lose their specific handling for it. The
    /// values are lower-camel strings like the audit kinds. Only the areas listed here reach the
    /// channel.
    /// </summary>
    public const string Ticket = "ticket";
    public const string Shift = "shift";
    public const string TillBehaviour = "tillBehaviour";
    public const string Receipt = "receipt";
}
