using FluentValidation;

namespace Alnerio.Application.Inventory.Transfers;

public sealed class PostStockTransferCommandValidator : AbstractValidator<PostStockTransferCommand>
{
    public PostStockTransferCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so each id must be given.
        RuleFor(x => x.SourceBranchId).NotEmpty();
        RuleFor(x => x.SourceStoreId).NotEmpty();
        RuleFor(x => x.DestinationBranchId).NotEmpty();
        RuleFor(x => x.DestinationStoreId).NotEmpty();

        // Branches may match. Only the store must differ — you transfer BETWEEN stores.
        RuleFor(x => x.DestinationStoreId).Must((x, to) => to != x.SourceStoreId)
            .WithMessage("A transfer moves goods between two different stores.")
            .WithErrorCode("TRANSFER_SAME_STORE");

        // Count first: an empty or oversized list should fail here, loudly, rather than falling
        // through the overlap sweep below.
        RuleFor(x => x.Lines).Cascade(CascadeMode.Stop).NotEmpty().Must(WithinLineCap)
            .WithMessage("A transfer has at most {max} lines.")
            .WithErrorCode("TRANSFER_TOO_MANY_LINES")
            .Must(NoDuplicateLines)
            .WithMessage("One line per item and lot; an automatic line excludes named-lot lines of the same item.")
            .WithErrorCode("TRANSFER_DUPLICATE_LINE");
        RuleFor(x => x.Notes).MaximumLength(2000);
        RuleFor(x => x.IdempotencyKey).MaximumLength(100);

        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.InventoryItemId).NotEmpty();
            line.RuleFor(l => l.UomId).NotEmpty();
            // Zero and negative quantities fail; a transfer only moves stock out of the source
            // store.
            line.RuleFor(l => l.Quantity).GreaterThan(0);
            line.RuleFor(l => l.SerialNumbers)
                .Must(s => s == null || s.All(x => !string.IsNullOrWhiteSpace(x)))
                .WithMessage("All serial numbers must be non-empty strings.")
                .WithErrorCode("SERIALS_EMPTY_ENTRY")
                .Must(s => s == null || s.Distinct().Count() == s.Count)
                .WithMessage("Serial numbers must not contain duplicates.")
                .WithErrorCode("SERIALS_DUPLICATE");
        });
    }

    /// <summary>The line-count backstop: a single command stays bounded.</summary>
    private static bool WithinLineCap(PostStockTransferCommand command, List<StockTransferLineInput> lines, ValidationContext<PostStockTransferCommand> ctx)
    {
        // The number here fills the {max} placeholder in the message, so it must match the count
        // check below.
        ctx.MessageFormatter.AppendArgument("max", 200);
        // Exactly 200 lines still passes; the 201st fails.
        return lines.Count <= 200;
    }

    /// <summary>
    /// Per item: an automatic (no named lot) line must be the item's only line, and a named lot
    /// may appear on at most one line.
    /// </summary>
    private static bool NoDuplicateLines(List<StockTransferLineInput> lines)
    {
        foreach (var group in lines.GroupBy(l => l.InventoryItemId))
        {
            // Two or more lines for one item fail if any of them is automatic, so an automatic
            // line cannot sit beside a named-lot line of the same item.
            if (group.Count() > 1 && group.Any(l => l.BatchStockId == null)) return false;
            // Distinct also compares null, so two automatic lines of one item would collide here
            // too; a named lot may appear once per item.
            if (group.Select(l => l.BatchStockId).Distinct().Count() != group.Count()) return false;
        }
        return true;
    }
}
