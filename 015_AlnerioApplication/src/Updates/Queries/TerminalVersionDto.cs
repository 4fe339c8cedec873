namespace Alnerio.Application.Updates.Queries;

/// Versão declarada de um terminal do tenant (projeção para a UI).
public sealed record TerminalVersionDto(
    Guid Id,
    string Name,
    string AppVersion,
    bool Online,
    DateTime? LastSeenAt);
