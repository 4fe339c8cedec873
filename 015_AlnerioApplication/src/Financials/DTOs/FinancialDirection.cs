/*
 * Three string constants naming a financial movement's direction.
 */
namespace Alnerio.Application.Financials.DTOs;

public static class FinancialDirection
{
    public const string In = "In";
    public const string Out = "Out";
    public const string Receivable = "Receivable";
}
