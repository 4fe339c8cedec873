/*
 * Carries one user feedback entry: category, message, and optional contact and screen.
 */
namespace Alnerio.Application.Telemetry;

public sealed record FeedbackSubmission(string Category, string Message, string? Contact, string? Screen);
