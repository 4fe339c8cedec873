/*
 * Reports no user, printer or terminal cap, so ResourceCapGuard treats each one as unlimited and
 * skips counting.
 */
using Alnerio.Application.Common.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public sealed class NoResourceCaps : IResourceCaps
{
    public int? UserCap => null;
    public int? PrinterCap => null;
    public int? TerminalCap => null;
}
