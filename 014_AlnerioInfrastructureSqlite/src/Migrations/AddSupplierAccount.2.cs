/*
 * Declares an Entity Framework Core migration class, adding only an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

public partial class AddSupplierAccount : Migration {
    /// <summary>
    /// Has no body, so only the implicit base Migration constructor runs.
    /// </summary>
    public AddSupplierAccount() {
    }
}
