/*
 * Describes one sold line: product, two names, unit, quantity, pricing, gift flag, optional timer
 * data, and its modifier and customization lists.
 */
namespace Alnerio.Application.Printing.Issuance;

public sealed record SaleLine(
	Guid Id,
	Guid ProductId,
	string NameAr,
	string NameEn,
	string UnitCode,
	Guid? PriceListId,
	bool IsGift,
	Guid? TimerId,
	int? TimedMinutes,
	decimal Quantity,
	decimal UnitPrice,
	decimal Discount,
	decimal LineTotal,
	IReadOnlyList<SaleModifier> Modifiers,
	IReadOnlyList<SaleCustomization> Customizations);
