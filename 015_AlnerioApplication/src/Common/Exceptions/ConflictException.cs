/*
 * Passes a machine-readable code and a message through to DomainException unchanged.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Common.Exceptions;

public class ConflictException(string code, string message) : DomainException(code, message);
