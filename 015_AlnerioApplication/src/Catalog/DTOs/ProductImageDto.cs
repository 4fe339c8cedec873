/*
 * Immutable record holding a product image's version, content type and data as a string.
 */
using System;

namespace Alnerio.Application.Catalog.DTOs;

public record ProductImageDto(Guid ProductId, int Version, string ContentType, string ImageData);
