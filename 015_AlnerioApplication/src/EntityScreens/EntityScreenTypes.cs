namespace Alnerio.Application.EntityScreens;

/// <summary>The two entity-screen variants: a grid and a pin layout.</summary>
public static class EntityScreenTypes
{
    public const string Grid = "Grid";
    public const string CustomLayout = "CustomLayout";

    /// <summary>
    /// Lists every accepted screen type value. A new variant needs adding here as well as its
    /// constant.
    /// </summary>
    public static readonly string[] All = [Grid, CustomLayout];
}
