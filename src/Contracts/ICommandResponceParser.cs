/*
 * Turns raw reply bytes into a CommandResponce carrying a header and a status.
 */
using System.Collections.Generic;

namespace Jalmenex.OnlineDebugOpenHost
{
    public interface ICommandResponceParser
    {
        CommandResponce Parse(IEnumerable<byte> data);
    }
}
