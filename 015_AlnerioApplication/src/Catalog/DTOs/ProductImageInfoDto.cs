/*
 * Reports whether a product has an image, with a nullable version number.
 */
using System;

namespace Alnerio.Application.Catalog.DTOs;

public record ProductImageInfoDto(Guid ProductId, bool HasImage, int? Version);
