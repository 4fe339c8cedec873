using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Client.History;

/// <summary>
/// Una pagina della storia degli aggiornamenti.
/// </summary>
public sealed record UpdateHistoryPage(
    IReadOnlyList<UpdateAttempt> Items,
    int TotalCount,
    int Page,
    int PageSize,
    bool HistoryAvailable,
    bool ExecutorHistoryAvailable);
