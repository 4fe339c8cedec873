namespace Alnerio.Application.Import;

/// <summary>
/// Translates a database write failure into the error surface the workers need, without the
/// application layer taking a view of which provider or table the write ran against.
/// </summary>
public interface IImportWriteFailureClassifier
{
    /// <summary>The failure cause, or <see cref="ImportWriteFailure.None"/> for a programming error.</summary>
    ImportWriteFailure Classify(Exception ex);

    /// <summary>The name of the constraint that failed, or <c>null</c> when it is not one.</summary>
    string? ConstraintOf(Exception ex);
}
