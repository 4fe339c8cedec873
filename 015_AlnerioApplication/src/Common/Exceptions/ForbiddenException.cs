/*
 * Refuses access with a reason, an error code and optional details; the message puts "Access
 * denied: " before the reason.
 */
namespace Alnerio.Application.Common.Exceptions;

public class ForbiddenException : Exception
{
    public string Reason { get; }
    public string ErrorCode { get; }
    public object? Details { get; }

    /// <summary>
    /// Defaults the code to FORBIDDEN, the same value as Generic.
    /// </summary>
    public ForbiddenException(string reason) : this(reason, "FORBIDDEN") { }

    public ForbiddenException(string reason, string errorCode, object? details = null)
        : base($"Access denied: {reason}")
    {
        Reason = reason;
        ErrorCode = errorCode;
        Details = details;
    }

    public const string Generic = "FORBIDDEN";
    public const string FeatureDisabled = "FEATURE_DISABLED";
}
