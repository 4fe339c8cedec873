/*
 * Maps ImportDraft and its two children, ImportDraftRow and ImportDraftCommit, which both
 * reference the draft through DraftId with cascade delete, so deleting a draft also removes its
 * rows and commits. JSON payloads are stored in TEXT columns.
 */
using Alnerio.Domain.Import;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class ImportDraftConfiguration : IEntityTypeConfiguration<ImportDraft>
{
    public void Configure(EntityTypeBuilder<ImportDraft> builder)
    {
        builder.ToTable("import_drafts");
        builder.HasKey(d => d.Id);

        builder.Property(d => d.Kind).IsRequired().HasMaxLength(20);
        builder.Property(d => d.FileName).IsRequired().HasMaxLength(255);
        builder.Property(d => d.Status).IsRequired().HasMaxLength(20);
        // EF adds the loaded Revision to the WHERE clause of UPDATE and DELETE statements. If
        // another writer has changed it, no row matches and SaveChanges throws
        // DbUpdateConcurrencyException.
        builder.Property(d => d.Revision).IsConcurrencyToken();
        builder.Property(d => d.OptionsJson).HasColumnType("TEXT");
        builder.Property(d => d.OutcomeJson).HasColumnType("TEXT");

        // The column order serves queries that filter by tenant and then status, and order the
        // results by UpdatedAt.
        builder.HasIndex(d => new { d.TenantId, d.Status, d.UpdatedAt });
    }
}

public class ImportDraftRowConfiguration : IEntityTypeConfiguration<ImportDraftRow>
{
    public void Configure(EntityTypeBuilder<ImportDraftRow> builder)
    {
        builder.ToTable("import_draft_rows");
        builder.HasKey(r => r.Id);

        builder.Property(r => r.Sheet).IsRequired().HasMaxLength(20);
        builder.Property(r => r.CellsJson).IsRequired().HasColumnType("TEXT");
        builder.Property(r => r.ResolutionJson).IsRequired().HasColumnType("TEXT");
        builder.Property(r => r.Action).IsRequired().HasMaxLength(10);
        builder.Property(r => r.Status).IsRequired().HasMaxLength(10);
        builder.Property(r => r.ProblemsJson).IsRequired().HasColumnType("TEXT");
        builder.Property(r => r.OutcomeJson).HasColumnType("TEXT");

        builder.HasIndex(r => new { r.DraftId, r.Sheet, r.SourceRow });

        // Neither side has a navigation property, so the link exists only through the DraftId
        // foreign key.
        builder.HasOne<ImportDraft>()
               .WithMany()
               .HasForeignKey(r => r.DraftId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}

public class ImportDraftCommitConfiguration : IEntityTypeConfiguration<ImportDraftCommit>
{
    public void Configure(EntityTypeBuilder<ImportDraftCommit> builder)
    {
        builder.ToTable("import_draft_commits");
        builder.HasKey(c => c.Id);

        builder.Property(c => c.RequestId).IsRequired().HasMaxLength(64);
        builder.Property(c => c.OutcomeJson).IsRequired().HasColumnType("TEXT");

        // Each draft revision can be committed at most once.
        builder.HasIndex(c => new { c.DraftId, c.Revision }).IsUnique();
        // A RequestId cannot be recorded twice for the same draft, so a repeated commit request
        // fails on insert instead of adding a second commit.
        builder.HasIndex(c => new { c.DraftId, c.RequestId }).IsUnique();

        builder.HasOne<ImportDraft>()
               .WithMany()
               .HasForeignKey(c => c.DraftId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
