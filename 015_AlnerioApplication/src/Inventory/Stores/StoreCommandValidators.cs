using FluentValidation;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>The structural rule only — the business rules (is the store name free?) need the
/// database and live in the handlers.</summary>
public sealed class CreateStoreCommandValidator : AbstractValidator<CreateStoreCommand>
{
    public CreateStoreCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a missing branch id fails before the handler reads the
        // database.
        RuleFor(x => x.BranchId).NotEmpty();
    }
}

/// <summary>
/// Only the store id is checked here; whether the new name is free needs the database and is
/// checked in the handler.
/// </summary>
public sealed class UpdateStoreCommandValidator : AbstractValidator<UpdateStoreCommand>
{
    public UpdateStoreCommandValidator()
    {
        RuleFor(x => x.StoreId).NotEmpty();
    }
}
