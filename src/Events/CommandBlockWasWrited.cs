/*
 * A domain event with no members of its own.
 */
using Jalmenex.General;

namespace Jalmenex.OnlineDebugOpenHost.Events
{
    public sealed class CommandBlockWasWrited : DomainEvent
    {
    }
}
