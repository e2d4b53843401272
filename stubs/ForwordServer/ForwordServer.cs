// Stand-in for the forward server (another program): the server's part of the wire protocol in
// shared/design.md. Start: <port> <key>.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class ForwordServer
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                Socket client = listener.AcceptSocket();
                Task.Run(() => Serve(client, args[1]));
            }
        }

        static void Serve(Socket client, string key)
        {
            using (client)
            using (Socket target = new Socket(SocketType.Stream, ProtocolType.Tcp))
            {
                string line = "";
                byte[] one = new byte[1];
                while (client.Receive(one) == 1 && one[0] != '\n')
                    line += (char)one[0];
                string[] words = line.Split(' ');
                if (words[0] == key && words.Length == 2)
                    client.Send(Encoding.ASCII.GetBytes("OK\n"));
                else if (words[0] == key)
                {
                    Console.WriteLine(words[1] + " => " + words[2]);
                    target.Connect(IPAddress.Loopback, int.Parse(words[2]));
                    Task.WaitAll(Copy(client, target), Copy(target, client));
                }
            }
        }

        static Task Copy(Socket from, Socket to) => Task.Run(() =>
        {
            byte[] buffer = new byte[8192];
            int read;
            while ((read = from.Receive(buffer)) > 0)
                to.Send(buffer, read, SocketFlags.None);
            to.Shutdown(SocketShutdown.Send);
        });
    }
}
