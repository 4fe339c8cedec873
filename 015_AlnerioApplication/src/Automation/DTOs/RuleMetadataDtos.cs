/*
 * Immutable records carry automation rule metadata: event types with their fields, action types
 * with their parameters, and departments, each with Arabic and English display names.
 */
using System.ComponentModel;

namespace Alnerio.Application.Automation.DTOs;

public record RuleMetadataDto(
    List<EventTypeDescriptorDto> EventTypes,
    List<ActionTypeDescriptorDto> ActionTypes,
    List<RuleDepartmentDto> Departments);

/// <summary>
/// UnfitActionTypes defaults to null rather than an empty list, so readers must handle both;
/// BeforeSave is false unless set.
/// </summary>
public record EventTypeDescriptorDto(
    string EventType,
    string DisplayNameAr,
    string DisplayNameEn,
    List<EventFieldDescriptorDto> Fields,
    bool SupportsDepartmentScope,
    List<string>? UnfitActionTypes = null,
    bool BeforeSave = false);

public record EventFieldDescriptorDto(
    string FieldPath,
    string DisplayNameAr,
    string DisplayNameEn,
    string FieldType,
    bool IsLegacy = false,
    bool IsDerived = false,
    IReadOnlyList<string>? Options = null);

public record ActionTypeDescriptorDto(
    string ActionType,
    string DisplayNameAr,
    string DisplayNameEn,
    List<ActionParameterDescriptorDto> Parameters);

/// <summary>
/// DefaultValue is typed object?, so it may hold a value of any type or null.
/// </summary>
public record ActionParameterDescriptorDto(
    string ParameterName,
    string DisplayNameAr,
    string DisplayNameEn,
    string ParameterType,
    bool IsRequired,
    object? DefaultValue);
