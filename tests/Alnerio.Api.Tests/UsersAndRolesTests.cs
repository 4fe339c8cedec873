/*
 * Drives user and role management through the owner's client. Two custom roles are created, and a
 * cashier is given the narrower one. Signing in as that cashier shows the role name and gets 403
 * on role and user management. The owner then renames the cashier, moves them to the wider role
 * and deactivates them so login fails. Finally the user list is checked against the expected
 * emails, roles and active flags.
 */
using System.Net;
using System.Net.Http.Json;

namespace Alnerio.Api.Tests;

public sealed class UsersAndRolesTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task A_user_gets_a_role_changes_and_is_deactivated_and_lacks_what_the_role_lacks()
    {
        var owner = await host.OwnerAsync();
        // Grants only pos:create_ticket, so this role has neither roles:manage nor any user
        // permission.
        var cashier = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/roles",
            new { name = "Counter", permissions = new[] { "pos:create_ticket" } }));
        var supervisor = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/roles",
            new { name = "Floor lead", permissions = new[] { "pos:create_ticket", "pos:void_ticket" } }));

        // The direct permissions list is empty, so everything this user may do comes from the
        // Counter role.
        var user = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/users", new
        {
            email = "cashier@shop.test", fullName = "Cashier One", password = "Cashier#Pass123",
            branchId = (Guid?)null, permissions = Array.Empty<string>(), roleId = cashier.GetProperty("id").GetGuid(),
        }));
        var userId = user.GetProperty("id").GetGuid();
        // Manager is a role the shop already has. Single fails if no role or more than one role
        // has that name.
        var managerRole = (await ApiHost.DataAsync(await owner.GetAsync("/api/roles"))).EnumerateArray()
            .Single(r => r.GetProperty("name").GetString() == "Manager").GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/users", new
        {
            email = "manager@shop.test", fullName = "Manager One", password = "Manager#Pass123",
            branchId = (Guid?)null, permissions = Array.Empty<string>(), roleId = managerRole,
        }));

        // Signed in as the cashier: managing roles needs roles:manage, which the role lacks.
        var signedIn = await host.LoginAsync("cashier@shop.test", "Cashier#Pass123");
        var asCashier = host.Bearer(signedIn.GetProperty("accessToken").GetString()!);
        var mine = await ApiHost.DataAsync(await asCashier.GetAsync("/api/auth/me/permissions"));
        Assert.Equal("Counter", mine.GetProperty("roleName").GetString());
        var forbidden = await asCashier.PostAsJsonAsync("/api/roles", new { name = "Boss", permissions = new[] { "roles:manage" } });
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        // Listing users is refused as well, since the Counter role grants no user permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await asCashier.GetAsync("/api/users")).StatusCode);

        // An update sends the full set of fields: a new name, no branch, no direct permissions and
        // the Floor lead role.
        var changed = await ApiHost.DataAsync(await owner.PutAsJsonAsync($"/api/users/{userId}", new
        {
            fullName = "Cashier Senior", branchId = (Guid?)null, permissions = Array.Empty<string>(),
            roleId = supervisor.GetProperty("id").GetGuid(),
        }));
        Assert.Equal("Cashier Senior", changed.GetProperty("fullName").GetString());
        Assert.Equal(supervisor.GetProperty("id").GetGuid(), changed.GetProperty("roleId").GetGuid());

        await ApiHost.DataAsync(await owner.PostAsync($"/api/users/{userId}/deactivate", null));
        // The same credentials that worked before deactivation no longer sign in.
        var login = await host.CreateClient().PostAsJsonAsync("/api/auth/login",
            new { email = "cashier@shop.test", password = "Cashier#Pass123" });
        Assert.False(login.IsSuccessStatusCode);

        // The list: every user of the shop, by name, with the role and active flag each has now.
        var listed = (await ApiHost.DataAsync(await owner.GetAsync("/api/users"))).EnumerateArray()
            .Select(u => (u.GetProperty("email").GetString(), u.GetProperty("roleName").GetString(), u.GetProperty("isActive").GetBoolean()));
        // After deactivation the cashier still shows Floor lead, and the owner holds the Admin
        // role.
        Assert.Equal(new (string?, string?, bool)[]
        {
            ("cashier@shop.test", "Floor lead", false), ("manager@shop.test", "Manager", true), (ApiHost.OwnerEmail, "Admin", true),
        }, listed);
    }
}
