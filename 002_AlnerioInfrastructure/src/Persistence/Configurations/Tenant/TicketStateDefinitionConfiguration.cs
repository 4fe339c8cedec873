using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// Maps tenant-defined ticket states; a state belongs to one group through GroupKey.
/// </summary>
public class TicketStateDefinitionConfiguration : IEntityTypeConfiguration<TicketStateDefinition>
{
    public void Configure(EntityTypeBuilder<TicketStateDefinition> builder)
    {
        // The CHECK enforces the same range as the enum's 0..3 values.
        builder.ToTable("ticket_state_definitions", t =>
            t.HasCheckConstraint("CK_ticket_state_definitions_MoneyEffect", "\"MoneyEffect\" BETWEEN 0 AND 3"));

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.Name).IsRequired().HasMaxLength(50);
        builder.Property(e => e.DisplayNameAr).IsRequired().HasMaxLength(100);
        builder.Property(e => e.DisplayNameEn).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Color).IsRequired().HasMaxLength(7);

        // GroupKey + dedicated MoneyEffect columns.
        builder.Property(e => e.GroupKey).IsRequired().HasDefaultValue(Guid.Empty)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // With the sentinel set to true, EF leaves IsActive out of the INSERT when it is true,
        // letting the column default supply it; an explicit false is always written.
        builder.Property(e => e.IsActive).IsRequired().HasDefaultValue(true).HasSentinel(true)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // Stored as its int value, so renumbering StatusMoneyEffect members changes the meaning of
        // existing rows and must stay within the CHECK range.
        builder.Property(e => e.MoneyEffect).IsRequired()
            .HasConversion<int>().HasDefaultValue(StatusMoneyEffect.None)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Name uniqueness is scoped per (tenant, group); Name can repeat across groups
        // within the same tenant.
        //
        // (tenant, SortOrder) serves the ORDER BY SortOrder read pattern.
        builder.HasIndex(e => new { e.TenantId, e.GroupKey, e.Name }).IsUnique();
        // This index does not include GroupKey, so ordering within one group still filters group
        // rows after the index seek.
        builder.HasIndex(e => new { e.TenantId, e.SortOrder });
    }
}
