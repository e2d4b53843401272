using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ConsoleG.Network.Server;
using ConsoleG.Network.SmProForword;
using Newtonsoft.Json;
using System.SmProPub.Event;
using System.Net;

namespace SmProForword
{
    class Program
    {

        static void Main(string[] args)
        {
            Console.WriteLine("Read...");
            // work.ini holds JSON and is read from the current working directory, not from the
            // program's folder.
            Settings settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText("work.ini"));
            
            // The file name is the start time as a Windows file time, so each run writes a new
            // log. FileShare.ReadWrite and buffer size 1 let the log be read while the tool is still running.
            FileStream fworklog = new FileStream(settings.LogPath + "/" + DateTime.Now.ToFileTime().ToString() + ".log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

            NewConsoleNetSr sr = new NewConsoleNetSr();

            Console.WriteLine("Connent Server... [" + settings.IPAdress +"] - " + settings.Port.ToString());
            // IPAddress.Parse takes only a literal address, not a host name. Any other text throws
            // FormatException.
            sr.IPBlind = new IPEndPoint(IPAddress.Parse(settings.IPAdress), settings.Port);

            SendSmProForword smProForword = new SendSmProForword(sr);
            smProForword.SendListSleep = settings.SendSleep;
            smProForword.Connent(settings.CAIConnent, settings.Index);
            
            foreach (ForwordEntry forword in settings.ForwordPort)
            {
                Console.WriteLine("Add Forword " + forword.LocalPort.ToString() + " => " + settings.IPAdress + ":"+ forword.RemotePort.ToString() + " Pass " + forword.PassbyPort.ToString() + "Free Byte " + forword.ReTitleGet);
                smProForword.AddSmProForword(forword.ForwordIPAdress, forword.LocalPort, forword.RemotePort, forword.PassbyPort, forword.ReTitleGet);
                Console.WriteLine("Add Done " + forword.LocalPort.ToString());
            }

            Console.WriteLine("=== Log Print ===");

            // These handlers attach only after the connection and all forwards are set up, so
            // events raised before this point reach neither the screen nor the log.
            smProForword.ThreadExceptionCatch += (object sender, ObjectEvent e) => {

                // Task.Run hands the work to the thread pool, so the event source does not wait on
                // console or file output. Several tasks can write to the same fworklog stream, one at a time.
                Task.Run(() => {
                    // This cast assumes the event always carries this type. Any other ObjectEvent
                    // would throw InvalidCastException.
                    EventSmProForwordThreadException i = (EventSmProForwordThreadException)e;

                    Console.WriteLine(DateTime.Now.ToString()
                        + " : " + i.PassbyPort.ToString()
                        + " : Exception : " + i.Exception.ToString());

                    byte[] logLine = Encoding.Default.GetBytes( DateTime.Now.ToString()  
                        + " : " + i.PassbyPort.ToString()
                        + " : Exception : " + i.Exception.ToString() + "\n");

                    lock (fworklog) fworklog.Write(logLine, 0, logLine.Length);

                    return Task.CompletedTask;
                });

            };

            smProForword.ThreadLoaclBindConnent += (object sender, ObjectEvent e) => {

                Task.Run(() => {

                    EventSmProForwordThreadBindConnent i = (EventSmProForwordThreadBindConnent)e;

                    Console.WriteLine(DateTime.Now.ToString()
                        + " : " + i.PassbyPort.ToString()
                        + " : Local Connent " + i.LocalEndPoint.ToString());

                    byte[] logLine = Encoding.Default.GetBytes(DateTime.Now.ToString()
                        + " : " + i.PassbyPort.ToString()
                        + " : Local Connent " + i.LocalEndPoint.ToString() + "\n");

                    lock (fworklog) fworklog.Write(logLine, 0, logLine.Length);

                    return Task.CompletedTask;
                });
            
            };

            while(true)
            {
                // ToLower makes the match case-insensitive, so "QUIT" and "Exit" also work. Any
                // other input is ignored. End of input counts as exit.
                string con = Console.ReadLine()?.ToLower() ?? "exit";

                if (con == "quit" || con == "exit")
                {
                    Console.WriteLine("Goodbye 21");
                    // This is the only way out of the loop. Exit ends the whole process.
                    System.Environment.Exit(0);
                }
            }
        }
    }

    /// <summary>
    /// Settings read from work.ini. Property names must match the JSON keys.
    /// </summary>
    class Settings
    { 
        public string IPAdress { get; set; }
        public int Port { get; set; }
        public string CAIConnent { get; set; }
        public string Index { get; set; }
        public string LogPath { get; set; }
        public int SendSleep { get; set; }
        public ForwordEntry [] ForwordPort { get; set; }

    }

    /// <summary>
    /// One forward entry from ForwordPort, passed to AddSmProForword as it stands.
    /// </summary>
    class ForwordEntry {
        public string ForwordIPAdress { get; set; }
        public int LocalPort { get; set; }
        public int RemotePort { get; set; }
        public int PassbyPort { get; set; }
        public long ReTitleGet { get; set; }
    }
}
