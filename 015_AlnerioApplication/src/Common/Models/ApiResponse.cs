using System.Text.Json.Serialization;

namespace Alnerio.Application.Common.Models;

/// <summary>
/// Shared API envelope used for COMMAND/void responses (and the structured error body).
/// <para>
/// QUERY responses are raw DTOs and are not wrapped in this envelope.
/// </para>
/// </summary>
public class ApiResponse<T>
{
    /// <summary>Indicates whether the operation succeeded</summary>
    public bool Success { get; init; }

    /// <summary>The response data payload</summary>
    public T? Data { get; init; }

    /// <summary>Human-readable message</summary>
    public string? Message { get; init; }

    /// <summary>Machine-readable error code (e.g. "NOT_FOUND", "VALIDATION_ERROR")</summary>
    public string? ErrorCode { get; init; }

    /// <summary>ISO 8601 timestamp of the response</summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>List of validation or error details</summary>
    public List<string> Errors { get; init; } = [];

    /// <summary>
    /// Private constructor forces callers through Ok and Fail so Success always agrees with the
    /// populated fields; the attribute still lets System.Text.Json build instances when reading
    /// envelopes back.
    /// </summary>
    [JsonConstructor]
    private ApiResponse() { }

    /// <summary>Creates a successful response with data</summary>
    public static ApiResponse<T> Ok(T data, string? message = null) => new()
    {
        Success = true,
        Data = data,
        Message = message,
        Timestamp = DateTime.UtcNow
    };

    /// <summary>Creates a failed response</summary>
    public static ApiResponse<T> Fail(string errorCode, string message,
        List<string>? errors = null) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        Message = message,
        Errors = errors ?? [],
        Timestamp = DateTime.UtcNow
    };
}

/// <summary>
/// Non-generic convenience variant for void commands
/// </summary>
public class ApiResponse
{
    /// <summary>
    /// Same envelope shape as the generic type minus Data, plus a free-form Details object for
    /// structured error context.
    /// </summary>
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? ErrorCode { get; init; }
    public object? Details { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public List<string> Errors { get; init; } = [];

    [JsonConstructor]
    private ApiResponse() { }

    public static ApiResponse Ok(string? message = null) => new()
    {
        Success = true,
        Message = message,
        Timestamp = DateTime.UtcNow
    };

    /// <summary>
    /// A null errors list becomes empty, so serialized failures always carry an Errors array rather
    /// than null.
    /// </summary>
    public static ApiResponse Fail(string errorCode, string message,
        List<string>? errors = null) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        Message = message,
        Errors = errors ?? [],
        Timestamp = DateTime.UtcNow
    };

    /// <summary>
    /// Errors and Details both supplied; the separate overload with no errors parameter avoids
    /// ambiguity when only details are passed.
    /// </summary>
    public static ApiResponse Fail(string errorCode, string message,
        List<string>? errors, object? details) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        Message = message,
        Errors = errors ?? [],
        Details = details,
        Timestamp = DateTime.UtcNow
    };

    /// <summary>
    /// Errors keeps its empty initializer here, so it is never null.
    /// </summary>
    public static ApiResponse Fail(string errorCode, string message, object? details) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        Message = message,
        Details = details,
        Timestamp = DateTime.UtcNow
    };
}
