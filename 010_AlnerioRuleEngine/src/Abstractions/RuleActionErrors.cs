/*
 * Takes the domain error code from an exception or its direct inner exception, else the generic
 * rule-action code.
 */
using Alnerio.Domain.Common;

namespace Alnerio.RuleEngine.Abstractions;

public static class RuleActionErrors
{
    public static string CodeOf(Exception ex) =>
        (ex as DomainException)?.Code
        ?? (ex?.InnerException as DomainException)?.Code
        ?? RuleActionRefusedException.GenericCode;
}
