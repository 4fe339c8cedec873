/*
 * Exception that carries a machine-readable Code beside its message, plus optional Details set by
 * object initializer, as BootstrapKeys.EnsureValidOrNull does.
 */
namespace Alnerio.Domain.Common;

public class DomainException : Exception
{
    public string Code { get; }

    public object? Details { get; init; }

    public DomainException(string code, string message) : base(message)
    {
        Code = code;
    }

    public DomainException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }
}
