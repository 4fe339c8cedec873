/*
 * Sends commands and queries through the mediator of a booted AppBoot install, one scope per
 * request. Each test checks one of the gates that run before a handler: permission, feature
 * toggle, validation, and the sales gate tied to trial and licence. Every test boots its own
 * install, so feature toggles, the clock and licence files do not carry over between tests.
 */
using Alnerio.Application.Catalog.Commands;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Entities.Commands;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Inventory.Transfers;
using Alnerio.Application.POS.Commands;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Settings;
using Alnerio.Licensing;

namespace Alnerio.Application.Tests;

public class PipelineTests
{
    /// <summary>
    /// A cashier with pos:create_ticket as its only direct permission. The email and password can
    /// be replaced to trip validation.
    /// </summary>
    private static CreateUserCommand NewCashier(string email = "cashier@shop.local", string password = "till-pass-1") =>
        new(email, "Cashier One", password, null, ["pos:create_ticket"]);

    [Fact]
    public async Task Permission_is_required_to_reach_the_handler()
    {
        await using var app = new AppBoot();
        await app.BootAsync();

        // With only pos:create_ticket the command is refused before the handler, and the reason
        // names the missing users:create.
        var refused = await Assert.ThrowsAsync<ForbiddenException>(() => app.SendAsync(NewCashier(), "pos:create_ticket"));
        Assert.Contains("users:create", refused.Reason);

        var created = await app.SendAsync(NewCashier(), "users:create");
        Assert.Equal("cashier@shop.local", created.Email);
    }

    [Fact]
    public async Task Feature_gated_query_is_refused_while_the_feature_is_off()
    {
        await using var app = new AppBoot();
        await app.BootAsync();
        // With Inventory off, a query that only needs inventory:view is refused with
        // FeatureDisabled rather than a permission error.
        await app.SendAsync(new ToggleFeatureCommand(KnownFeatures.Inventory, false), "settings:manage");

        var refused = await Assert.ThrowsAsync<ForbiddenException>(() => app.SendAsync(new ListStockTransfersQuery(), "inventory:view"));
        Assert.Equal(ForbiddenException.FeatureDisabled, refused.ErrorCode);

        await app.SendAsync(new ToggleFeatureCommand(KnownFeatures.Inventory, true), "settings:manage");
        // Once the feature is back on, the same query reaches the handler, and a fresh install
        // lists no transfers.
        Assert.Empty((await app.SendAsync(new ListStockTransfersQuery(), "inventory:view")).Items);
    }

    [Fact]
    public async Task Invalid_input_is_refused_with_the_validators_messages()
    {
        await using var app = new AppBoot();
        await app.BootAsync();

        var refused = await Assert.ThrowsAsync<ValidationException>(() => app.SendAsync(NewCashier("not-an-email", "short"), "users:create"));

        // The messages are sorted before comparing, so their reporting order does not matter. A
        // password of "short" breaks both the length rule and the digit rule.
        Assert.Equal(
            ["A valid email address is required.", "Password must be at least 8 characters.", "Password must contain at least one digit."],
            refused.Errors.Select(e => e.Message).Order());
    }

    [Fact]
    public async Task Sales_are_allowed_in_trial_and_licensed_and_refused_once_blocked()
    {
        await using var app = new AppBoot();
        await app.BootAsync();
        // The owner's first-run claim starts the provisional (trial) period.
        await app.SendAsync(new CreateOwnerAccountCommand("owner@shop.local", "owner-pass-1", "Owner"), null);
        // POS readiness asks for a product before anything is sold.
        var category = await app.SendAsync(new CreateCategoryCommand("مشروبات", "Drinks", null, 1), "catalog:create");
        await app.SendAsync(new CreateProductCommand("شاي", "Tea", ProductType.Simple, 10m, "EGP", category.Id, "", ""), "catalog:create");

        var inTrial = await app.SendAsync(new CreateTicketCommand(app.BranchId), "pos:create_ticket");
        Assert.Equal(app.BranchId, inTrial.BranchId);

        // Moving the clock 15 days ahead expires the provisional period, so the next ticket is
        // refused with SalesProvisionalExpired.
        app.Now = app.Now.AddDays(15);
        var blocked = await Assert.ThrowsAsync<SalesBlockedException>(() => app.SendAsync(new CreateTicketCommand(app.BranchId), "pos:create_ticket"));
        Assert.Equal(SalesBlockReasons.SalesProvisionalExpired, blocked.Code);

        // A licence for this machine (signed with the tests' own key) lifts the block.
        var draft = LicenseDraft.ForPlan(LicensePlans.Standard, DateOnly.FromDateTime(app.Now)) with
        {
            LicenseId = "shop-1", CustomerName = "Corner Shop", MachineFingerprint = app.Fingerprint,
        };
        // Signed with the private half of AppBoot's key, which the validator checks against the
        // public half, and bound to this machine's fingerprint.
        File.WriteAllText(app.Licenses.LicensePath, LicenseIssuance.Sign(draft, app.LicenseKey.Private, app.Now).ToWireFormat());
        // The providers are refreshed so the new licence file is read before the next ticket.
        app.RefreshLicence();

        var licensed = await app.SendAsync(new CreateTicketCommand(app.BranchId), "pos:create_ticket");
        // A new ticket id shows that a ticket was created after the block.
        Assert.NotEqual(inTrial.Id, licensed.Id);
    }
}
