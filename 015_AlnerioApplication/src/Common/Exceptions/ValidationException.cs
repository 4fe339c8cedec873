/*
 * Carries per-field validation errors, each with an optional code and a dictionary of values; an
 * error built without a code gets an empty string.
 */
namespace Alnerio.Application.Common.Exceptions;

public record ValidationError(
    string Field,
    string Message,
    string Code = "",
    IReadOnlyDictionary<string, object>? Values = null);

public class ValidationException : Exception
{
    public List<ValidationError> Errors { get; }

    public ValidationException(List<ValidationError> errors)
        : base("One or more validation errors occurred.")
    {
        Errors = errors;
    }

    /// <summary>
    /// Wraps one error in a list and names its field in the message.
    /// </summary>
    public ValidationException(string field, string message)
        : base($"Validation error on field '{field}': {message}")
    {
        Errors = [new ValidationError(field, message)];
    }
}
