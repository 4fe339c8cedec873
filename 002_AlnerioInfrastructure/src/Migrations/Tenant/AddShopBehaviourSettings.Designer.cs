using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1861

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261019120331_AddShopBehaviourSettings")]
    public partial class AddShopBehaviourSettings : Migration
    {
        public AddShopBehaviourSettings()
        {
        }
    }
}
