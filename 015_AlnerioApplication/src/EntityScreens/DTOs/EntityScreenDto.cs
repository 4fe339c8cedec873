namespace Alnerio.Application.EntityScreens.DTOs;

/// <summary>Lightweight list DTO for Entity Screens.</summary>
public record EntityScreenDto(
    Guid Id,
    string Name,
    Guid EntityTypeId,
    string EntityTypeNameAr,
    string EntityTypeNameEn,
    string ScreenType,
    bool HasBackgroundImage,
    long? BackgroundImageVersion,
    int CanvasWidth,
    int CanvasHeight,
    int SortOrder,
    string? IconName,
    int ItemCount
);

/// <summary>Binary background image payload (for serving image bytes).</summary>
public record EntityScreenBackgroundFile(
    Guid ScreenId,
    string ContentType,
    byte[] Data,
    long Version
);

/// <summary>Background image metadata only — lightweight response for UI refresh.</summary>
public record EntityScreenBackgroundInfoDto(
    Guid ScreenId,
    bool HasBackgroundImage,
    long? BackgroundImageVersion
);

/// <summary>Request to set or clear the background image of an entity screen.</summary>
public record SetEntityScreenBackgroundRequest(
    string? ImageData     // data:image/...;base64,... or null to clear
);
