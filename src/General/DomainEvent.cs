/*
 * Base type that every event passed to DomainEvents must derive from.
 */
namespace Jalmenex.General
{
    public abstract class DomainEvent
    {
    }
}
