using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Import;

public sealed record GetImportColumnsQuery(string Kind)
    : IRequest<ImportColumnsDto>, IRequireAnyPermission
{
    /// <summary>
    /// Required by the base interface; it also appears in the any-of list, so holding it alone is
    /// enough.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";

    // Any one of these nodes lets the caller ask.
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => ["catalog:view", "inventory:view", "inventory:receive"];
}
