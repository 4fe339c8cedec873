/*
 * Recomputes a ticket's automatic taxes and returns its totals. Existing tax rows are deleted
 * first. Manual surcharge rows are then repriced against the discounted subtotal. Fresh tax rows
 * are added on the resulting base, and the totals are read back from every stored calculation row.
 * Changes are saved in separate steps, so the order of deletes, updates and inserts matters.
 */
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Services;

public class AutoTaxService
{
	public record TaxResult(decimal TotalTax, decimal TotalDiscount, decimal GrandTotal, decimal RemainingBalance);

	private readonly ITenantDbContext _db;

	private readonly ILogger<AutoTaxService> _logger;

	public AutoTaxService(ITenantDbContext db, ILogger<AutoTaxService> logger)
	{
		_db = db;
		_logger = logger;
	}

	/// <summary>
	/// Callers pass the subtotal and amount already paid; the method does not read them from the
	/// ticket itself.
	/// </summary>
	public async Task<TaxResult> ApplyAutoTaxesAsync(Guid ticketId, Guid tenantId, decimal subtotal, decimal totalPaid, string currency, CancellationToken ct)
	{
		var taxTypes = await _db.CalculationTypes.AsNoTracking().Where((Alnerio.Domain.Catalog.Aggregates.CalculationType c) => c.IsTax && c.IsActive).OrderBy((Alnerio.Domain.Catalog.Aggregates.CalculationType c) => c.SortOrder)
			.ToListAsync(ct);
		// Bulk delete runs immediately in the database, outside the change tracker, so stale tax
		// rows never mix with the new ones added below.
		await _db.TicketCalculations.Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.TicketId == ticketId && c.IsTax).ExecuteDeleteAsync(ct);
		// Loaded tracked, so surcharge amounts changed below are saved and also feed the tax base.
		var manualCalcs = await _db.TicketCalculations.Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.TicketId == ticketId && !c.IsTax).ToListAsync(ct);
		if (manualCalcs.Count > 0)
		{
			var typeIds = manualCalcs.Select((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.CalculationTypeId).Distinct()
				.ToList();
			var surchargeTypes = await _db.CalculationTypes.AsNoTracking().Where((Alnerio.Domain.Catalog.Aggregates.CalculationType c) => typeIds.Contains(c.Id) && c.IsSurcharge && !c.IsTax).ToDictionaryAsync((Alnerio.Domain.Catalog.Aggregates.CalculationType c) => c.Id, ct);
			// Discounts (every manual row whose type is not an active non-tax surcharge) apply
			// first. For example, subtotal 100 with a -10 discount gives 90.
			decimal discountedSubtotal = subtotal + manualCalcs.Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => !surchargeTypes.ContainsKey(c.CalculationTypeId)).Sum((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.Amount);
			// Clamped so a discount larger than the subtotal cannot yield a negative surcharge
			// base.
			decimal discountBase = Math.Max(0m, discountedSubtotal);
			bool recalculated = false;
			foreach (Alnerio.Domain.POS.Entities.TicketCalculation item in manualCalcs)
			{
				if (surchargeTypes.TryGetValue(item.CalculationTypeId, out var type))
				{
					decimal signedAmount = type.CalculateSigned(discountBase);
					// Only changed amounts mark the batch dirty, avoiding a needless save.
					if (item.Amount != signedAmount)
					{
						item.Amount = signedAmount;
						recalculated = true;
					}
				}
			}
			if (recalculated)
			{
				await _db.SaveChangesAsync(ct);
			}
		}
		// Uses the updated surcharge amounts, since the same tracked objects were modified above.
		// For example, 100, -10 and 9 give a tax base of 99.
		decimal taxBase = Math.Max(0m, subtotal + manualCalcs.Sum((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.Amount));
		// With a zero or negative base, no tax rows exist afterward because the old ones were
		// already deleted.
		if (taxBase > 0m && taxTypes.Count > 0)
		{
			foreach (Alnerio.Domain.Catalog.Aggregates.CalculationType tax in taxTypes)
			{
				decimal amount = tax.Calculate(taxBase);
				Alnerio.Domain.POS.Entities.TicketCalculation calc = new Alnerio.Domain.POS.Entities.TicketCalculation(tenantId, ticketId, tax.Id, tax.NameAr, tax.NameEn, amount, currency, isTax: true, tax.SortOrder);
				_db.TicketCalculations.Add(calc);
			}
			await _db.SaveChangesAsync(ct);
		}
		var allCalcs = await _db.TicketCalculations.AsNoTracking().Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.TicketId == ticketId).ToListAsync(ct);
		decimal totalTax = allCalcs.Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.IsTax).Sum((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.Amount);
		// Sums only negative non-tax rows, so the discount total is zero or negative.
		decimal totalDiscount = allCalcs.Where((Alnerio.Domain.POS.Entities.TicketCalculation c) => !c.IsTax && c.Amount < 0m).Sum((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.Amount);
		// Rows are re-read from the database so the totals reflect exactly what was persisted.
		// Every row is signed, so with subtotal 100 and rows -10, 9 and 14, the grand total is
		// 113.
		decimal grandTotal = subtotal + allCalcs.Sum((Alnerio.Domain.POS.Entities.TicketCalculation c) => c.Amount);
		decimal remainingBalance = grandTotal - totalPaid;
		_logger.LogDebug("Auto-taxes applied to ticket {TicketId}: {TaxCount} tax types, totalTax={TotalTax}, grandTotal={GrandTotal}", ticketId, taxTypes.Count, totalTax, grandTotal);
		return new TaxResult(totalTax, totalDiscount, grandTotal, remainingBalance);
	}
}
