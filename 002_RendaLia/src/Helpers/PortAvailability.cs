/*
 * Tests a port by briefly starting a TcpListener on each address in turn; the first failed bind
 * returns false, and an empty list returns true.
 */
using System.Net;
using System.Net.Sockets;

namespace RendaLia.Helpers;

public static class PortAvailability
{
    public static bool IsAvailable(IEnumerable<IPAddress> addresses, int port)
    {
        foreach (var address in addresses)
        {
            var listener = new TcpListener(address, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                // Runs on success and failure, freeing the port again.
                listener.Stop();
            }
        }

        return true;
    }
}
