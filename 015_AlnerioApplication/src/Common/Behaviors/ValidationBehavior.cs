using FluentValidation;
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Validation Behavior
/// Automatically validates all mediated requests using FluentValidation
/// </summary>
public sealed class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Short-circuits so requests with no validators pay no context or task cost.
        if (!_validators.Any())
        {
            return await next(cancellationToken);
        }

        // All validators run concurrently, each over its own context, and every failure is gathered
        // rather than stopping at the first.
        var validationResults = await Task.WhenAll(
            _validators.Select(v => v.ValidateAsync(new ValidationContext<TRequest>(request), cancellationToken)));

        var errors = validationResults
            .SelectMany(r => r.Errors)
            .Where(f => f != null)
            .Select(f => new ValidationError(
                f.PropertyName,
                f.ErrorMessage,
                f.ErrorCode ?? string.Empty,
                ScalarPlaceholders(f)))
            .ToList();

        if (errors.Count > 0)
        {
            throw new Exceptions.ValidationException(errors);
        }

        return await next(cancellationToken);
    }

    /// <summary>
    /// Forwards only the scalar values FluentValidation substituted into the
    /// rule's message: nulls, strings, booleans, primitives and decimals pass
    /// through as they are, Guids and enums are sent as their text, and every
    /// other value is dropped. Returns <c>null</c> when nothing is left.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? ScalarPlaceholders(FluentValidation.Results.ValidationFailure failure)
    {
        if (failure.FormattedMessagePlaceholderValues == null || failure.FormattedMessagePlaceholderValues.Count == 0)
            return null;

        var filtered = new Dictionary<string, object?>();
        foreach (var (key, value) in failure.FormattedMessagePlaceholderValues)
        {
            // Values kept as-is are those that serialize plainly; arbitrary objects could leak or
            // fail to serialize.
            if (value is null
                || value is string
                || value is bool
                || value.GetType().IsPrimitive
                || value is decimal)
            {
                filtered[key] = value;
            }
            else if (value is Guid || value is Enum)
            {
                // Sent as text so the client gets a stable string form.
                filtered[key] = value.ToString();
            }
        }

        // Null rather than an empty map, matching the empty-input case.
        return filtered.Count > 0 ? filtered : null;
    }
}
