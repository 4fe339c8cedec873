using Alnerio.Application.Common.Models;
using System;

namespace Alnerio.Application.Procurement.Statement;

    /// <summary>
    /// كشف حساب مورد معين خلال فترة زمنية.
    /// </summary>
    /// <param name="SupplierId">معرف المورد</param>
    /// <param name="SupplierNameAr">اسم المورد بالعربي</param>
    /// <param name="SupplierNameEn">اسم المورد بالإنجليزي</param>
    /// <param name="SupplierPhone">هاتف المورد</param>
    /// <param name="From">بداية الكشف (شامل)</param>
    /// <param name="To">نهاية الكشف (شامل)</param>
    /// <param name="TimeZone">المنطقة الزمنية المستخدمة</param>
    /// <param name="ShopName">اسم المحل الرئيسي بالإنجليزي</param>
    /// <param name="ShopNameAr">اسم المحل الرئيسي بالعربي</param>
    /// <param name="Opening">الرصيد الافتتاحي قبل بداية الفترة</param>
    /// <param name="TotalOwed">إجمالي المستحقات خلال الفترة</param>
    /// <param name="TotalPaid">إجمالي التحصيلات خلال الفترة</param>
    /// <param name="Closing">الرصيد الختامي في نهاية الفترة</param>
    /// <param name="CurrentBalance">الرصيد الحالي</param>
    /// <param name="Lines">سجل العمليات خلال الفترة (مرقم صفحات)</param>
    public sealed record SupplierStatementDto(
        Guid SupplierId,                     // معرف المورد
        string SupplierNameAr,               // اسم المورد بالعربي
        string SupplierNameEn,               // اسم المورد بالإنجليزي
        string SupplierPhone,                // هاتف المورد
        DateOnly From,                       // بداية الكشف (شامل)
        DateOnly To,                         // نهاية الكشف (شامل)
        string TimeZone,                     // المنطقة الزمنية المستخدمة
        string ShopName,                     // اسم المحل الرئيسي بالإنجليزي
        string ShopNameAr,                   // اسم المحل الرئيسي بالعربي
        decimal Opening,                     // الرصيد الافتتاحي قبل بداية الفترة
        decimal TotalOwed,                   // إجمالي المستحقات خلال الفترة
        decimal TotalPaid,                   // إجمالي التحصيلات خلال الفترة
        decimal Closing,                     // الرصيد الختامي في نهاية الفترة
        decimal CurrentBalance,              // الرصيد الحالي
        PagedResult<SupplierStatementLineDto> Lines // سجل العمليات مرقم صفحات
    );
