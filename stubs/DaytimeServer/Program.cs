// Stand-in for the NIST daytime servers that AtomicTimeFetcher asks: this machine reaches none of them,
// and no run or test may. It listens on TCP port 13 of the address given and answers each connection
// with the NIST line "JJJJJ YY-MM-DD HH:MM:SS TT L H msADV UTC(NIST) *" of the real UTC time, shifted
// by the seconds given, with the health code H given, then closes the connection.
// Usage: mono DaytimeServer.exe <loopback address> [offset seconds, default 0] [health, default 0]
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DaytimeServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            Start(IPAddress.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 ? args[2] : "0");
            Console.WriteLine("Daytime server on " + args[0] + ":13");
            Thread.Sleep(Timeout.Infinite);
        }

        public static TcpListener Start(IPAddress address, int offsetSeconds, string health)
        {
            TcpListener listener = new TcpListener(address, 13);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            //answer at the start of a second, so that the line is exact to the second it names
                            Thread.Sleep(1000 - DateTime.UtcNow.Millisecond);
                            byte[] line = Encoding.ASCII.GetBytes(NistLine(DateTime.UtcNow.AddSeconds(offsetSeconds), health));
                            client.GetStream().Write(line, 0, line.Length);
                        }
                    }
                }
                catch (SocketException) { } //the listener was stopped
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static string NistLine(DateTime utc, string health)
        {
            int julianDay = (int)(utc.Date - new DateTime(1858, 11, 17)).TotalDays;
            return "\n" + julianDay + " " + utc.ToString("yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 00 0 " + health + " 0.0 UTC(NIST) * \n";
        }
    }
}
