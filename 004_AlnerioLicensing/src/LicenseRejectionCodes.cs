namespace Alnerio.Licensing;

/// <summary>
/// The canonical rejection CODE vocabulary. A refusal is reported as one of these codes, and the shop
/// side switches on those words to choose its message.
/// </summary>
public static class LicenseRejectionCodes
{
    /// <summary>The generic refusal.</summary>
    public const string Invalid = "LICENSE_INVALID";

    /// <summary>The <see cref="LicenseRejection"/> → code table. Unclassified rejections map to <see cref="Invalid"/>.</summary>
    public static string ErrorCode(LicenseRejection? rejection) => rejection switch
    {
        LicenseRejection.Empty => "LICENSE_EMPTY",
        LicenseRejection.Unreadable => "LICENSE_UNREADABLE",
        LicenseRejection.Malformed => "LICENSE_MALFORMED",
        LicenseRejection.Unverifiable => "LICENSE_UNVERIFIABLE",
        LicenseRejection.SignatureMismatch => "LICENSE_SIGNATURE_INVALID",
        LicenseRejection.WrongMachine => "LICENSE_WRONG_MACHINE",
        _ => Invalid,
    };
}
