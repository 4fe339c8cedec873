namespace Alnerio.Application.Common.Interfaces;

/// <summary>Tells a transient "database is busy/locked" failure from any other.</summary>
public interface IDatabaseBusyDetector
{
    bool IsBusy(Exception exception);
}
