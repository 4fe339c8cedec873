using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Application.Settings.DTOs;

/// <summary>
/// نسخة مُهيّأة لشاشة «أقسامي»: يقيّم وجهة التذكرة لكل قسم لهذا الجهاز
/// ويحوي الملاحظات (نقص الإعداد/نقص الصلاحية) عندما لا يكون القسم
/// متاحاً للإنشاء الفوري. لا تُخزَّن — تُهيَّأ لحظة الطلب.
/// </summary>
public record MyDepartmentDto(
    Guid Id,
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    Guid TicketTypeId,
    DepartmentEntryMode EntryMode,
    IReadOnlyList<Guid> EntityScreenIds,
    int SortOrder,
    bool IsDefault,
    /// <summary>متاح للإنشاء الفوري (الأنواع الفورية/الاستلام فقط).</summary>
    bool IsUsable,
    /// <summary>سبب عدم التفعيل عند IsUsable=false؛ null عند التفعيل.</summary>
    string? UnusableReason,
    bool? ConfirmUnsentBeforePay = null);
