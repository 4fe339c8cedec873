/*
 * Immutable record pairing a store's identifier and name with a decimal quantity.
 */
using System;

namespace Alnerio.Application.Catalog.DTOs;

public record OtherStoreStockDto(Guid StoreId, string StoreName, decimal Quantity);
