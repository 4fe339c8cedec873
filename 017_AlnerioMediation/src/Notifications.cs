namespace Alnerio.Mediation;

/// <summary>A notification, delivered to every handler registered for its type.</summary>
public interface INotification
{
}

/// <summary>Handles one notification type.</summary>
public interface INotificationHandler<in TNotification>
    where TNotification : INotification
{
    Task Handle(TNotification notification, CancellationToken cancellationToken);
}
