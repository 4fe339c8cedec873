namespace Alnerio.Licensing;

/// <summary>Outcome of evaluating a licence at startup or on demand.</summary>
public enum LicenseState
{
    /// <summary>No usable licence is present.</summary>
    Missing,
    /// <summary>Licence is currently valid.</summary>
    Valid,
    /// <summary>Expired but inside the configured grace window.</summary>
    Grace,
    /// <summary>Expired beyond grace.</summary>
    ReadOnly,
    /// <summary>Signature or machine binding did not match.</summary>
    Tampered
}
