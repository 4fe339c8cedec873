/*
 * Positional records that carry an automation rule, its actions and its departments as plain data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alnerio.Application.Automation.DTOs;

/// <summary>
/// The last three parameters default to null and may be left out; record equality compares the
/// lists by reference, not by contents.
/// </summary>
public record RuleDto(
    Guid Id, string Name, string EventType, string ConditionsJson,
    int SortOrder, bool IsEnabled, bool IsSystem,
    DateTime CreatedAt, DateTime? ModifiedAt,
    List<RuleActionDto> Actions,
    List<RuleDepartmentDto> Departments,
    string? BootstrapKey = null,
    string? SystemKind = null,
    List<string>? UnfitActionTypes = null);

public record RuleDepartmentDto(Guid Id, string NameAr, string NameEn, bool IsActive);
