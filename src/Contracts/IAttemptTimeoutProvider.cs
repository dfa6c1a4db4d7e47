/*
 * Supplies delays between command tries; the writer tries once per value.
 */
using System.Collections.Generic;

namespace Jalmenex.OnlineDebugOpenHost
{
    public interface IAttemptTimeoutProvider
    {
        IEnumerable<int> GetTimeoutBetweenAttempts();
    }
}
