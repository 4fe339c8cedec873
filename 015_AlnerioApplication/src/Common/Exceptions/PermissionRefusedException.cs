using Alnerio.Domain.Common;

namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// An authenticated member is here but the seat behind them cannot grant what was asked.
/// 403, deliberately: the client keeps the session and says which limit was hit, rather than
/// 401-ing an operator in the middle of a shift.
/// </summary>
public class PermissionRefusedException(string code, string message) : DomainException(code, message);
