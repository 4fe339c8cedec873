namespace Alnerio.Application.Common.Security;

/// <summary>The result of checking a supplied setup code against the installation's code.</summary>
public enum SetupCodeCheck
{
    Missing,
    Match,
    Mismatch
}

/// <summary>Checks the installation's setup code (proof of presence at the server machine).</summary>
public interface ISetupCodeVerifier
{
    SetupCodeCheck Check(string? supplied);
}
