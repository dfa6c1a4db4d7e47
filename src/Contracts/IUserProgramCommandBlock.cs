/*
 * A program block that can be packed into fragments under a size limit.
 */
using System.Collections.Generic;

namespace Jalmenex.OnlineDebugOpenHost
{
    public interface IUserProgramCommandBlock
    {
        IEnumerable<FragmentCommandBlock> Pack(int maxFragmentSize);
        bool IsEmpty();
    }
}
