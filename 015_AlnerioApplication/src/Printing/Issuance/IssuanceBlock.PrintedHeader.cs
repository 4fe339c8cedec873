using System.Text.Json;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// The issuance block stamped into a receipt payload: the header printed for a pre-bill,
/// a re-print, a copy or a voided ticket.
/// </summary>
public sealed record IssuanceBlock(
    string Tag,
    string Eyebrow,
    string Title,
    string Ticket,
    string Issued,
    string? Width,
    string? Registers,
    string? DuplicateOf,
    string? Reason,
    string Bye,
    string Kind = "Document");
