/*
 * Trial lifecycle implementation whose owner-setup-completed callback does nothing, so calling it
 * has no effect.
 */
using Alnerio.Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

public sealed class NoOpTrialLifecycle : ITrialLifecycle
{
    public void OnOwnerSetupCompleted() { }
}
