/*
 * Describes the PaymentAdded event to the rule engine: a type identifier, Arabic and English
 * display names, and a constructor that builds the fields rules can test for one payment. The
 * fields mix the payment itself with the ticket's running totals, its settlement flags and its
 * department, type, category and product ids.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>
/// The vocabulary for PaymentAdded — one payment recorded on a ticket.
/// </summary>
public partial class PaymentAddedDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// Identifier for this event type; the two display names that follow are text for people.
    /// </summary>
    public string EventType => "PaymentAdded";
    public string DisplayNameAr => "إضافة دفعة";
    public string DisplayNameEn => "Payment Added";

    /// <summary>
    /// Sets Fields only and, unlike OrderLineAdded, assigns no TicketStates. Amounts are Decimal
    /// and the two state flags are Bool. tenderType offers exactly three options: Cash, Electronic
    /// and Credit.
    /// </summary>
    public PaymentAddedDescriptor()
    {
        // Field keys are the paths conditions read; the last two list fields pass false and true
        // positionally, unlike the named Options elsewhere.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id",         "الفاتورة (رقم داخلي)", "Ticket ID",      EventFieldType.Number),
            new("payment.amount",    "مبلغ الدفعة", "Payment Amount", EventFieldType.Decimal),
            new("payment.methodName","طريقة الدفع", "Payment Method", EventFieldType.Text),
            new("payment.tenderType","نوع الدفع", "Tender type", EventFieldType.Text, Options: ["Cash", "Electronic", "Credit"]),
            new("ticket.grandTotal", "الإجمالي الكلي", "Grand Total", EventFieldType.Decimal),
            new("ticket.totalPaid",  "إجمالي المدفوع", "Total Paid", EventFieldType.Decimal),
            new("ticket.remainingBalance", "المبلغ المتبقي", "Remaining Balance", EventFieldType.Decimal),
            new("ticket.currency",   "العملة", "Currency", EventFieldType.Text),
            new("terminal.id",       "جهاز الكاشير", "Terminal", EventFieldType.Number),
            new("ticket.departmentId","القسم", "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),

            new("ticket.settled",    "الفاتورة سُدِّدت بالكامل", "Ticket fully settled", EventFieldType.Bool),
            new("ticket.closeHeld",  "الإغلاق معلّق على الحالة", "Close waits for a status", EventFieldType.Bool),

            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
        };
    }
}
