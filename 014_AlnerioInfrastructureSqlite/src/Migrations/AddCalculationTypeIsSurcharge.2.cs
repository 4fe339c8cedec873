using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Alnerio.Infrastructure.Sqlite.Migrations;

/// <summary>
/// Adds the IsSurcharge column to the CalculationTypes table
/// </summary>
public partial class AddCalculationTypeIsSurcharge : Migration
{
    /// <summary>
    /// EF Core creates migrations through a public parameterless constructor, so this must stay
    /// public and take no arguments.
    /// </summary>
    public AddCalculationTypeIsSurcharge()
    {
    }
}
