namespace Alnerio.Application.Common.Behaviors;

/// <summary>A request that needs a permission; checked by PermissionBehavior.</summary>
public interface IRequirePermission
{
    string RequiredPermission { get; }
}

/// <summary>
/// A request that passes when any one of the listed permissions is held; RequiredPermission names
/// the permission quoted in the refusal.
/// </summary>
public interface IRequireAnyPermission : IRequirePermission
{
    IReadOnlyList<string> AnyOfPermissions { get; }
}

/// <summary>A request refused until the point of sale is configured; checked by PosReadinessBehavior.</summary>
public interface IRequirePosReady
{
}
