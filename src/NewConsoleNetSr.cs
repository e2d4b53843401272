using System.Net;

namespace ConsoleG.Network.Server
{
    /// <summary>
    /// Settings of the connection to the forward server.
    /// </summary>
    public class NewConsoleNetSr
    {
        public IPEndPoint IPBlind { get; set; }
    }
}
