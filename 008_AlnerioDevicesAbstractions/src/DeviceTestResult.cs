/*
 * Test outcome: success flag, elapsed milliseconds defaulting to zero, optional error code and
 * detail.
 */
namespace Alnerio.Devices.Abstractions;

public sealed record DeviceTestResult(bool Success, int ElapsedMs = 0, string? ErrorCode = null, string? ErrorDetail = null);
