using System;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// One target in an ad-hoc print request: a destination, optionally a device and/or the
/// template to render with, the number of copies and optional category, department and
/// ticket type.
/// </summary>
public sealed record PrintDocumentTargetInput(
    string Destination,
    Guid? PrinterId = null,
    Guid? TemplateId = null,
    int Copies = 1,
    Guid? CategoryId = null,
    Guid? DepartmentId = null,
    Guid? TicketTypeId = null);
