/*
 * Two immutable records carry print-profile data to the client. PrintDocumentDto holds one
 * profile's settings plus a list of PrintDocumentTargetDto rows. Each row describes one print
 * target: its printer, template and copy count, plus optional category, department and ticket-type
 * references, each with its Ar and En name variants. Both records use explicit constructors that
 * copy every parameter into an init-only property. Matching Deconstruct methods hand the same
 * values back in the same order, so the records can be built positionally and taken apart
 * positionally. After construction, values change only through object initializers or
 * with-expressions, which create new instances.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Printing.Documents;

/// <summary>A printing-profile target row returned to the client. The *Ref fields
/// carry the REFERENCE data the dynamic Documents-tab layout needs to render the right
/// inputs + chips + the live fallback line, and carry-through the routing rules.</summary>
public sealed record PrintDocumentTargetDto
{
    /// <summary>
    /// Keep this parameter list, the property list and Deconstruct in the same order, so that
    /// positional construction and deconstruction stay aligned.
    /// </summary>
    public PrintDocumentTargetDto(
        Guid Id,
        int SortOrder,
        string Destination,
        Guid? PrinterId,
        string? PrinterName,
        Guid? PrinterBranchId,
        Guid? TemplateId,
        string? TemplateName,
        int Copies,
        Guid? CategoryId,
        string? CategoryNameAr,
        string? CategoryNameEn,
        Guid? DepartmentId,
        string? DepartmentNameAr,
        string? DepartmentNameEn,
        Guid? TicketTypeId,
        string? TicketTypeNameAr,
        string? TicketTypeNameEn,
        bool IsDangling)
    {
        // Each parameter shares its property's name, so the this. prefix is what makes the
        // assignment target the property rather than the parameter.
        this.Id = Id;
        this.SortOrder = SortOrder;
        this.Destination = Destination;
        this.PrinterId = PrinterId;
        this.PrinterName = PrinterName;
        this.PrinterBranchId = PrinterBranchId;
        this.TemplateId = TemplateId;
        this.TemplateName = TemplateName;
        this.Copies = Copies;
        this.CategoryId = CategoryId;
        this.CategoryNameAr = CategoryNameAr;
        this.CategoryNameEn = CategoryNameEn;
        this.DepartmentId = DepartmentId;
        this.DepartmentNameAr = DepartmentNameAr;
        this.DepartmentNameEn = DepartmentNameEn;
        this.TicketTypeId = TicketTypeId;
        this.TicketTypeNameAr = TicketTypeNameAr;
        this.TicketTypeNameEn = TicketTypeNameEn;
        this.IsDangling = IsDangling;
    }

    public Guid Id { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Destination is a plain string, and this record does not check which values are allowed.
    /// </summary>
    public string Destination { get; init; }
    public Guid? PrinterId { get; init; }
    public string? PrinterName { get; init; }
    public Guid? PrinterBranchId { get; init; }
    public Guid? TemplateId { get; init; }
    public string? TemplateName { get; init; }
    /// <summary>
    /// Copies is stored exactly as given, with no range check in this record.
    /// </summary>
    public int Copies { get; init; }
    public Guid? CategoryId { get; init; }
    public string? CategoryNameAr { get; init; }
    public string? CategoryNameEn { get; init; }
    public Guid? DepartmentId { get; init; }
    public string? DepartmentNameAr { get; init; }
    public string? DepartmentNameEn { get; init; }
    public Guid? TicketTypeId { get; init; }
    public string? TicketTypeNameAr { get; init; }
    public string? TicketTypeNameEn { get; init; }

    /// <summary>True when this target's PrinterId is set but points at a deleted Printer row.
    /// The client surfaces a deleted-device pill.</summary>
    public bool IsDangling { get; init; }

    /// <summary>
    /// Deconstruct yields all nineteen values in constructor order, so a positional pattern on a
    /// target needs nineteen slots, ending with IsDangling.
    /// </summary>
    public void Deconstruct(
        out Guid Id,
        out int SortOrder,
        out string Destination,
        out Guid? PrinterId,
        out string? PrinterName,
        out Guid? PrinterBranchId,
        out Guid? TemplateId,
        out string? TemplateName,
        out int Copies,
        out Guid? CategoryId,
        out string? CategoryNameAr,
        out string? CategoryNameEn,
        out Guid? DepartmentId,
        out string? DepartmentNameAr,
        out string? DepartmentNameEn,
        out Guid? TicketTypeId,
        out string? TicketTypeNameAr,
        out string? TicketTypeNameEn,
        out bool IsDangling)
    {
        Id = this.Id;
        SortOrder = this.SortOrder;
        Destination = this.Destination;
        PrinterId = this.PrinterId;
        PrinterName = this.PrinterName;
        PrinterBranchId = this.PrinterBranchId;
        TemplateId = this.TemplateId;
        TemplateName = this.TemplateName;
        Copies = this.Copies;
        CategoryId = this.CategoryId;
        CategoryNameAr = this.CategoryNameAr;
        CategoryNameEn = this.CategoryNameEn;
        DepartmentId = this.DepartmentId;
        DepartmentNameAr = this.DepartmentNameAr;
        DepartmentNameEn = this.DepartmentNameEn;
        TicketTypeId = this.TicketTypeId;
        TicketTypeNameAr = this.TicketTypeNameAr;
        TicketTypeNameEn = this.TicketTypeNameEn;
        IsDangling = this.IsDangling;
    }
}

/// <summary>One PrintDocument profile returned to the client, shaped for the
/// Settings UI's per-type collapsible rows. <see cref="InUse"/> drives whether the client
/// disables Mode + hides the Delete X, matching the existing locked-by-usage styling.</summary>
public sealed record PrintDocumentDto
{
    /// <summary>
    /// OncePerSale defaults to true here when omitted, whereas the create command's OncePerSale
    /// defaults to null.
    /// </summary>
    public PrintDocumentDto(
        Guid Id,
        string Name,
        string Mode,
        bool IsActive,
        string? BootstrapKey,
        bool InUse,
        List<PrintDocumentTargetDto> Targets,
        bool OncePerSale = true)
    {
        this.Id = Id;
        this.Name = Name;
        this.Mode = Mode;
        this.IsActive = IsActive;
        this.BootstrapKey = BootstrapKey;
        this.InUse = InUse;
        // The Targets list is stored by reference rather than copied. Later changes to the
        // caller's list show through this record, and a with-expression shares the same list. The
        // synthesized record equality also compares Targets by reference, so two DTOs with equal
        // but distinct lists are not equal.
        this.Targets = Targets;
        this.OncePerSale = OncePerSale;
    }

    public Guid Id { get; init; }
    public string Name { get; init; }
    public string Mode { get; init; }
    public bool IsActive { get; init; }
    public string? BootstrapKey { get; init; }
    public bool InUse { get; init; }
    public List<PrintDocumentTargetDto> Targets { get; init; }
    public bool OncePerSale { get; init; }

    /// <summary>
    /// Deconstruct yields eight values in constructor order, for example var (id, name, mode,
    /// isActive, key, inUse, targets, oncePerSale) = dto.
    /// </summary>
    public void Deconstruct(
        out Guid Id,
        out string Name,
        out string Mode,
        out bool IsActive,
        out string? BootstrapKey,
        out bool InUse,
        out List<PrintDocumentTargetDto> Targets,
        out bool OncePerSale)
    {
        Id = this.Id;
        Name = this.Name;
        Mode = this.Mode;
        IsActive = this.IsActive;
        BootstrapKey = this.BootstrapKey;
        InUse = this.InUse;
        // The out parameter receives the same list instance the record holds, so changes made
        // through it also change this DTO's Targets.
        Targets = this.Targets;
        OncePerSale = this.OncePerSale;
    }
}
