/*
 * Describes the entity-state-changed event to the rule engine: a fixed event key, an Arabic and an
 * English display name, and six fields, each pairing a dotted path with bilingual labels and a
 * value type.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class EntityStateChangedDescriptor : IEventTypeDescriptor
{
    public string EventType => "EntityStateChanged";
    public string DisplayNameAr => "تغيير حالة طاولة أو عنصر ربط";
    public string DisplayNameEn => "Entity State Changed";
    public IReadOnlyList<EventFieldDescriptor> Fields { get; }

    public EntityStateChangedDescriptor()
    {
        // Built once per instance and exposed read-only. The entity is named by id, type id and
        // type name, and the transition by previous and new state, both as text.
        Fields =
        [
            new EventFieldDescriptor("entity.id", "عنصر الربط (رقم داخلي)", "Entity ID", EventFieldType.Guid),
            new EventFieldDescriptor("entity.typeId", "نوع عنصر الربط (رقم داخلي)", "Entity Type ID", EventFieldType.Guid),
            new EventFieldDescriptor("entity.typeName", "نوع عنصر الربط", "Entity Type", EventFieldType.Text),
            new EventFieldDescriptor("entity.name", "اسم الطاولة أو العنصر", "Entity Name", EventFieldType.Text),
            new EventFieldDescriptor("entity.previousState", "الحالة السابقة", "Previous State", EventFieldType.Text),
            new EventFieldDescriptor("entity.newState", "الحالة الجديدة", "New State", EventFieldType.Text),
        ];
    }
}
