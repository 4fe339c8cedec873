/*
 * String tags for how a snapshot is encoded: none or Brotli.
 */
namespace Alnerio.Domain.Printing.Issuance;

public static class SnapshotEncodings
{
    public const string None = "none";
    public const string Brotli = "br";
}
