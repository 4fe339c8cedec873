using System;
using System.Collections.Generic;

namespace Alnerio.UpdateSigning;

public static class UpdateTrustAnchors
{
    public const string ProductId = "alnerio-pos";

    /// <summary>
    /// Production recovery public key (base64). The PRIVATE half is held
    /// offline and OFF-device by the trust custodian and is NEVER committed.
    /// </summary>
    public const string ProductionRecoveryKeyBase64 = "9zuG9VVEnT1OKum21veBHb9hd9ef4vwo3o6WMFMnLZY=";

    /// <summary>
    /// Blank entries are skipped, and if nothing usable remains the baked production keys are
    /// returned. A malformed entry throws instead of being skipped.
    /// </summary>
    public static IReadOnlyList<TrustedUpdateKey> FromConfigOrDefault(IEnumerable<string> base64Keys)
    {
        var keys = new List<TrustedUpdateKey>();
        foreach (var base64 in base64Keys ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(base64))
            {
                continue;
            }

            // A string that is not valid base64 throws FormatException here, and so does a key
            // that is not 32 bytes.
            var publicKey = Convert.FromBase64String(base64.Trim());
            if (publicKey.Length != 32)
            {
                throw new FormatException($"recovery key is {publicKey.Length} bytes, expected {32}");
            }

            keys.Add(TrustedUpdateKey.FromPublicKey(publicKey));
        }

        // Configured keys replace the production key rather than adding to it.
        return keys.Count > 0 ? keys : ProductionRecoveryKeys;
    }

    /// <summary>The production recovery key(s) — part of the product.</summary>
    public static IReadOnlyList<TrustedUpdateKey> ProductionRecoveryKeys { get; } =
    [
        TrustedUpdateKey.FromPublicKey(Convert.FromBase64String(ProductionRecoveryKeyBase64))
    ];
}
