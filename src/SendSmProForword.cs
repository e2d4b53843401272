using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.SmProPub.Event;
using System.Text;
using System.Threading.Tasks;
using ConsoleG.Network.Server;

namespace ConsoleG.Network.SmProForword
{
    /// <summary>
    /// Carries each local connection through the forward server.
    /// </summary>
    public class SendSmProForword
    {
        NewConsoleNetSr sr;
        /// <summary>
        /// Set by Connent; Serve sends it on each new server connection, so Connent goes first.
        /// </summary>
        string Login;

        /// <summary>
        /// Milliseconds waited after each chunk sent; zero by default, which adds no wait.
        /// </summary>
        public int SendListSleep { get; set; }

        public event EventHandler<ObjectEvent> ThreadExceptionCatch;
        public event EventHandler<ObjectEvent> ThreadLoaclBindConnent;

        public SendSmProForword(NewConsoleNetSr sr)
        {
            this.sr = sr;
        }

        /// <summary>
        /// Checks the login on a short connection that is closed afterwards. A reply other than
        /// "OK", or none at all, throws.
        /// </summary>
        public void Connent(string CAIConnent, string Index)
        {
            Login = CAIConnent + " " + Index;
            using (Socket server = new Socket(SocketType.Stream, ProtocolType.Tcp))
            {
                server.Connect(sr.IPBlind);
                server.Send(Encoding.ASCII.GetBytes(Login + "\n"));
                if (new StreamReader(new NetworkStream(server)).ReadLine() != "OK")
                    throw new Exception("Server refused CAIConnent");
            }
        }

        public void AddSmProForword(string ForwordIPAdress, int LocalPort, int RemotePort, int PassbyPort, long ReTitleGet)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ForwordIPAdress), LocalPort);
            listener.Start();
            Task.Run(async () =>
            {
                // Serve is not awaited, so each accepted connection runs alongside the next
                // accept.
                while (true)
                    _ = Serve(await listener.AcceptSocketAsync(), RemotePort, PassbyPort, ReTitleGet);
            });
        }

        async Task Serve(Socket local, int RemotePort, int PassbyPort, long ReTitleGet)
        {
            Socket server = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Raised before the server is dialed, so it fires even when that connect fails.
                ThreadLoaclBindConnent?.Invoke(this, new EventSmProForwordThreadBindConnent { PassbyPort = PassbyPort, LocalEndPoint = local.RemoteEndPoint });
                await server.ConnectAsync(sr.IPBlind);
                // The server picks its target from RemotePort in this line; no reply is awaited.
                await server.SendAsync(Encoding.ASCII.GetBytes(Login + " " + RemotePort + "\n"));
                Task[] copy = { Copy(local, server, ReTitleGet), Copy(server, local, ReTitleGet) };
                // Ends as soon as one direction finishes and rethrows its exception at once.
                await await Task.WhenAny(copy);
                // The other direction ends when its source shuts down or when finally closes the
                // sockets.
                await Task.WhenAll(copy);
            }
            catch (Exception ex)
            {
                ThreadExceptionCatch?.Invoke(this, new EventSmProForwordThreadException { PassbyPort = PassbyPort, Exception = ex });
            }
            finally
            {
                local.Close();
                server.Close();
            }
        }

        async Task Copy(Socket from, Socket to, long ReTitleGet)
        {
            // One buffer per direction, ReTitleGet bytes long.
            byte[] buffer = new byte[ReTitleGet];
            int read;
            while ((read = await from.ReceiveAsync(buffer)) > 0)
            {
                await to.SendAsync(buffer.AsMemory(0, read));
                await Task.Delay(SendListSleep);
            }
            // Passes the peer's end of stream on while the opposite direction keeps running.
            to.Shutdown(SocketShutdown.Send);
        }
    }

    /// <summary>
    /// A connection to a forward's local port.
    /// </summary>
    public class EventSmProForwordThreadBindConnent : ObjectEvent
    {
        public int PassbyPort { get; set; }
        public EndPoint LocalEndPoint { get; set; }
    }

    /// <summary>
    /// An exception that ended a forward's connection.
    /// </summary>
    public class EventSmProForwordThreadException : ObjectEvent
    {
        public int PassbyPort { get; set; }
        public Exception Exception { get; set; }
    }
}
