using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;
using FluentValidation;

namespace Alnerio.Application.Devices.Commands;

/// <summary>
/// Runs a test against a registered device: a Cash Drawer, a Printer or a Label Printer.
/// <paramref name="Action"/> is <c>TestPrint</c> or <c>DrawerPulse</c>.
/// The handler asks whichever till app owns that device to perform the test and waits for the result.
///
/// Only DeviceType=Printer is supported.
/// </summary>
public sealed record TestDeviceCommand(Guid DeviceId, string DeviceType, string Action)
    : IRequest<DeviceTestResult>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Only callers holding settings:manage may run a device test.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public sealed class TestDeviceCommandValidator : FluentValidation.AbstractValidator<TestDeviceCommand>
{
    /// <summary>
    /// Ordinal comparison, so "testprint" or "TESTPRINT" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Actions = new HashSet<string>(StringComparer.Ordinal)
    {
        "TestPrint", "DrawerPulse",
    };

    public TestDeviceCommandValidator()
    {
        RuleFor(x => x.DeviceId).NotEmpty();
        // Only the exact, case-sensitive string "Printer" is accepted, matching the handler's
        // own check.
        RuleFor(x => x.DeviceType)
            .Must(t => t == "Printer")
            .WithErrorCode("DEVICE_TYPE_UNSUPPORTED")
            .WithMessage("Only a printer can be tested.");
        // The null check keeps a missing action from reaching the set lookup.
        RuleFor(x => x.Action)
            .Must(a => a is not null && Actions.Contains(a))
            .WithErrorCode("DEVICE_TEST_ACTION_INVALID")
            .WithMessage("The test must be a test print or a drawer pulse.");
    }
}
