/*
 * Opens and closes a device connection, and sends bytes, returning the device's reply bytes as a
 * task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost
{
    public interface IDebuggingTransport
    {
        void OpenConnection();
        void CloseConnection();

        Task<byte[]> SendData(IEnumerable<byte> data, CancellationToken token);
    }
}
