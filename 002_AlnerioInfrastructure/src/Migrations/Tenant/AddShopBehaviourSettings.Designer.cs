using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1861

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    public partial class AddShopBehaviourSettings : Migration
    {
        public AddShopBehaviourSettings()
        {
        }
    }
}
