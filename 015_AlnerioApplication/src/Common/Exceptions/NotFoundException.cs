/*
 * Keeps the missing entity's name and id for callers and writes both into the message.
 */
namespace Alnerio.Application.Common.Exceptions;

public class NotFoundException : Exception
{
    public string EntityName { get; }
    public object Id { get; }

    public NotFoundException(string entityName, object id)
        : base($"Entity '{entityName}' with id '{id}' was not found.")
    {
        EntityName = entityName;
        Id = id;
    }
}
