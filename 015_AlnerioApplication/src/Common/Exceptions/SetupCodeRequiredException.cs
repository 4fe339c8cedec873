using Alnerio.Domain.Common;

namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// The request was not bootstrap-class: no live session and no setup code, or a setup code
/// that is not correct.
/// </summary>
public sealed class SetupCodeRequiredException : DomainException
{
    public const string RequiredCode = "SETUP_CODE_REQUIRED";
    public const string InvalidCode = "SETUP_CODE_INVALID";

    /// <summary>
    /// The constructor is private, so instances come only from Required or Invalid and always carry
    /// one of the two codes.
    /// </summary>
    private SetupCodeRequiredException(string code, string message) : base(code, message)
    {
    }

    public static SetupCodeRequiredException Required() => new(RequiredCode,
        "This action needs the setup code from the server computer, or a signed-in owner.");

    public static SetupCodeRequiredException Invalid() => new(InvalidCode, "The setup code is not correct.");
}
