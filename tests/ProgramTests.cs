using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConsoleG.Network.Server;
using ConsoleG.Network.SmProForword;
using Xunit;

namespace SmProForword.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// One stub server, with key "key21", is shared by all tests.
        /// </summary>
        static readonly int Server = FreePort();

        static ProgramTests()
        {
            Task.Run(() => Stubs.ForwordServer.Main(new[] { Server.ToString(), "key21" }));
            // Gives the stub's listener time to start before any test connects.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// The port is free only when checked; nothing holds it until use.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void StartForwordsLogsAndExitSaysGoodbye()
        {
            int local = FreePort();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Points the program's configuration at the stub and at a fresh local port.
            File.WriteAllText(dir + "/work.ini", File.ReadAllText(AppContext.BaseDirectory + "../../../../src/work.ini")
                .Replace("9021", "" + Server).Replace("8000", "" + Server).Replace("8021", "" + local));
            Process program = Process.Start(new ProcessStartInfo("dotnet", AppContext.BaseDirectory + "Program.dll")
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Kills a hung program after 30 s so the test fails instead of blocking.
            using (new Timer(_ => program.Kill(), null, 30000, -1))
            {
                while (!program.StandardOutput.ReadLine().Contains("=== Log Print ===")) { }
                Thread.Sleep(500);
                // RemotePort is the server's own: its login answers OK.
                using (TcpClient client = new TcpClient("127.0.0.1", local))
                {
                    client.Client.Send(Encoding.ASCII.GetBytes("key21 1\n"));
                    // ReadToEnd returns only once the whole chain of connections has closed.
                    Assert.Equal("OK\n", new StreamReader(client.GetStream()).ReadToEnd());
                }
                string log = Directory.GetFiles(dir, "*.log")[0];
                Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(log).Contains(" : 1 : Local Connent 127.0.0.1:"), 10000));
                program.StandardInput.WriteLine("exit");
                Assert.Contains("Goodbye 21", program.StandardOutput.ReadToEnd());
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void RefusedKeyThrowsAndServerGoneRaisesThreadExceptionCatch()
        {
            NewConsoleNetSr sr = new NewConsoleNetSr { IPBlind = new IPEndPoint(IPAddress.Loopback, Server) };
            // The stub closes a wrong key without a reply, so ReadLine gives null.
            Assert.Throws<Exception>(() => new SendSmProForword(sr).Connent("other", "1"));
            // Nothing listens on a freed port, so Serve's connect to the server fails.
            sr.IPBlind = new IPEndPoint(IPAddress.Loopback, FreePort());
            SendSmProForword forword = new SendSmProForword(sr);
            int passby = 0;
            forword.ThreadExceptionCatch += (sender, e) => passby = ((EventSmProForwordThreadException)e).PassbyPort;
            int local = FreePort();
            forword.AddSmProForword("127.0.0.1", local, 1, 5, 64);
            using (TcpClient client = new TcpClient("127.0.0.1", local) { ReceiveTimeout = 10000 })
                Assert.Equal(0, client.Client.Receive(new byte[1]));
            // The handler runs in catch, before finally closes the socket, so passby is already
            // set.
            Assert.Equal(5, passby);
        }
    }
}
