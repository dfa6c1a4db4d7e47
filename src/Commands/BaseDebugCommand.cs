/*
 * Base for debug commands: headers carry the process-wide toggle bit, and a reply counts as
 * accepted when its header equals the one sent.
 */
namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public abstract class BaseDebugCommand
    {
        protected Header CreateHeader(byte commandNumber)
        {
            return new Header(commandNumber, ToggleBitManager.Current);
        }

        protected static void HandleToggleBit(Header currentHeader, Header fromResponse)
        {
            // An echoed bit flips the global bit for the next header.
            if (currentHeader.VerifyToggleBit(fromResponse))
                ToggleBitManager.Toggle();
        }

        protected static bool IsCommandAccepted(Header currentHeader, Header fromResponse)
        {
            return Equals(currentHeader, fromResponse);
        }
    }
}
