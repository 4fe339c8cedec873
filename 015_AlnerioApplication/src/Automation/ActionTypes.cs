/*
 * Defines the string ids of plugin action types as constants, plus two arrays that group them: All
 * and Registered.
 */
namespace Alnerio.Application.Automation;

// Plugin action-type id constants. Authors reference these (not repeat strings)
// when writing actions in C#; admin-authored JSON uses the literal string.
public static class ActionTypes
{
    public const string DeductInventory = "DeductInventory";
    public const string ReverseInventory = "ReverseInventory";
    public const string Print = "Print";
    public const string OpenDrawer = "OpenDrawer";
    public const string ChangeTicketState = "ChangeTicketState";
    public const string UpdateEntityState = "UpdateEntityState";
    public const string SetTag = "SetTag";
    public const string ShowMessage = "ShowMessage";
    public const string SendToKds = "SendToKds";
    public const string ExecutePrintDocument = "ExecutePrintDocument";

    /// <summary>
    /// All holds all ten constants in the order they are declared above.
    /// </summary>
    public static readonly string[] All =
    [
        DeductInventory, ReverseInventory, Print, OpenDrawer, ChangeTicketState,
        UpdateEntityState, SetTag, ShowMessage, SendToKds, ExecutePrintDocument
    ];

    /// <summary>
    /// Registered holds nine of the ten constants in its own order; OpenDrawer is not among them,
    /// so code that walks this array never sees it.
    /// </summary>
    public static readonly string[] Registered =
    [
        DeductInventory, Print, ReverseInventory, UpdateEntityState, ShowMessage,
        SendToKds, SetTag, ChangeTicketState, ExecutePrintDocument
    ];
}
