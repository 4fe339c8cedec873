/*
 * Carries a batch of screen items, each giving one entity instance's order, position, size, corner
 * radius and optional display text.
 */
namespace Alnerio.Application.EntityScreens.DTOs;

public record UpdateScreenItemsRequest(List<ScreenItemPosition> Items);

public record ScreenItemPosition(
    Guid EntityInstanceId,
    int SortOrder,
    double X,
    double Y,
    double Width,
    double Height,
    int BorderRadius,
    string? DisplayText);
