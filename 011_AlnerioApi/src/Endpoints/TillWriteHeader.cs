/*
 * Holds the header name "Idempotency-Key" as a single shared constant.
 */
namespace Alnerio.Api.Endpoints;

public static class TillWriteHeader
{
    public const string Name = "Idempotency-Key";
}
