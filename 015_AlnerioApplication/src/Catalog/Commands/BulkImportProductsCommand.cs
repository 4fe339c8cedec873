	/*
	 * Carries product rows from a worksheet import as one request that expects an ImportResultDto
	 * back, and is tagged as auditable and as needing the catalog:create permission.
	 */
	using Alnerio.Mediation;
	using Alnerio.Application.Common.Behaviors;
	using Alnerio.Application.Common.Interfaces;
	using Alnerio.Application.Inventory.Commands;

	namespace Alnerio.Application.Catalog.Commands;

	// One worksheet row from the UI. Blank optional columns stay null.
	public record ProductImportRowDto(
		string NameAr,
		string NameEn,
		decimal? Price,
		string? Category,
		string? Barcode,
		string? SoldBy = null,
		int? QuantityDecimals = null,
		string? ScaleCode = null,
		int? TimedBlockMinutes = null,
		int? TimedMinimumMinutes = null,
		int? TimedGraceMinutes = null);

	public record BulkImportProductsCommand(List<ProductImportRowDto> Rows)
		: IRequest<ImportResultDto>, IRequirePermission, IAuditableCommand
	{
		/// <summary>
		/// Being an explicit implementation, this permission can be read only through an
		/// IRequirePermission reference, not as a public member of the record.
		/// </summary>
		string IRequirePermission.RequiredPermission => "catalog:create";
	}
