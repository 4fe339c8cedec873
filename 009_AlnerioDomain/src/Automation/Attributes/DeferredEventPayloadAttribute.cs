using Alnerio.Domain.Terminal;

namespace Alnerio.Domain.Automation.Attributes;

/// <summary>Marks a deferred-event payload: the event it carries, its kind and a one-line summary.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class DeferredEventPayloadAttribute : Attribute
{
    public string EventCode { get; }
    public DeferredEventKind EventKind { get; }
    public string? Summary { get; }

    public DeferredEventPayloadAttribute(string eventCode, DeferredEventKind eventKind, string? summary = null)
    {
        EventCode = eventCode;
        EventKind = eventKind;
        Summary = summary;
    }
}
