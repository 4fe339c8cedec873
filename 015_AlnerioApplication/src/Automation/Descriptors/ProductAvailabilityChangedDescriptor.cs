/*
 * Describes the ProductAvailabilityChanged event to the rule engine: an identifier, Arabic and
 * English names, and a constructor listing the fields rules may test. These cover the product,
 * branch and till ids, the action taken, the remaining quantity, the business day and the day's
 * policy.
 */
using System.Collections.Generic;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>
/// The vocabulary for ProductAvailabilityChanged — a change to how many units of
/// an item the restaurant has left to sell this day.
/// </summary>
public partial class ProductAvailabilityChangedDescriptor : IEventTypeDescriptor
{
    public string EventType => "ProductAvailabilityChanged";
    public string DisplayNameAr => "تغيّر كمية اليوم";
    public string DisplayNameEn => "Daily Quantity Changed";

    public ProductAvailabilityChangedDescriptor()
    {
        // The action and policy fields take their option lists from AvailabilityActions.All and
        // AvailabilityPolicies.All, which is why the DailyAvailability namespace is imported; the
        // business day is typed Text.
        Fields = new List<EventFieldDescriptor>
        {
            new("product.id",              "الصنف", "Product", EventFieldType.Number),
            new("branch.id",               "الفرع", "Branch", EventFieldType.Number),
            new("terminal.id",             "جهاز الكاشير", "Till", EventFieldType.Number),
            new("availability.action",     "ما حدث", "What Happened", EventFieldType.Text, Options: AvailabilityActions.All),
            new("availability.remaining",  "المتبقي", "Remaining", EventFieldType.Decimal),
            new("availability.businessDate","يوم العمل", "Business Day", EventFieldType.Text),
            new("availability.policy",     "سياسة اليوم", "Day Policy", EventFieldType.Text,
                Options: AvailabilityPolicies.All),
        };
    }
}
