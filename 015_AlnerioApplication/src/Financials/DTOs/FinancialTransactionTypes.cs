/*
 * String constants naming financial transaction types: sales and refunds, cash in and out, and
 * four customer-account entries.
 */
namespace Alnerio.Application.Financials.DTOs;

public static class FinancialTransactionTypes
{
    public const string Sale = "Sale";
    public const string Refund = "Refund";
    public const string CashIn = "CashIn";
    public const string CashOut = "CashOut";
    public const string CustomerPayment = "CustomerPayment";
    public const string CustomerCharge = "CustomerCharge";
    public const string CustomerAdjustment = "CustomerAdjustment";
    public const string CustomerRefund = "CustomerRefund";
}
