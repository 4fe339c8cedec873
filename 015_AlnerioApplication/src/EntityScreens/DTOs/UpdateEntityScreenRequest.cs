/*
 * Carries a screen's editable fields; there is no entity type, image or instance list.
 */
namespace Alnerio.Application.EntityScreens.DTOs;

public record UpdateEntityScreenRequest(
    string Name,
    int SortOrder,
    string IconName,
    string ScreenType,
    int CanvasWidth,
    int CanvasHeight);
