namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// The result of a polling pass: how many labels drew a print answer, how many failed,
/// how many were left WAITING (a busy retry), and how many were considered in total.
/// </summary>
public sealed record DispatchSummary(int Printed, int Failed, int Waiting, int Considered);
