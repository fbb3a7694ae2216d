using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using AutoClockSetter;
using Timer = System.Timers.Timer;
using Xunit;

namespace Tests
{
    public class AutoClockSetterTests
    {
        /// <summary>
        /// A wrong method name makes GetMethod return null, so Invoke fails with a
        /// NullReferenceException, and an exception thrown inside the method arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(Program program, string method, params object[] args)
        {
            return typeof(Program).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program, args);
        }

        private static T Field<T>(Program program, string name)
        {
            return (T)typeof(Program).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program);
        }

        //runs Program's timer work with the stub daytime server on 127.0.0.1 (App.config also names 127.0.0.2,
        //where nothing listens), waits for a good answer or for both servers to have answered and returns what
        //the clock stand-in printed
        private static string Sync(int offsetSeconds, string health)
        {
            // The listener thread answers each connection in turn until Stop, below, ends it.
            TcpListener server = DaytimeServer.Program.Start(IPAddress.Loopback, offsetSeconds, health);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured here, since the clock setters only print and change
            // nothing.
            Console.SetOut(output);
            try
            {
                Program program = new Program();
                AtomicTimeFetcher fetcher = Field<AtomicTimeFetcher>(program, "timeFetcher");
                int answers = 0;
                ManualResetEventSlim done = new ManualResetEventSlim();
                fetcher.TimeFetched += (sender, e) =>
                {
                    // Interlocked counts each answer once even if two handlers run at the same
                    // moment.
                    if (Interlocked.Increment(ref answers) == 2 || fetcher.Response.dateTime != DateTime.MinValue)
                        done.Set();
                };
                // Both event arguments are null, as the tick body does not need its sender or
                // event data.
                Call(program, "timer_Elapsed", null, null);
                // Ten seconds leaves room for the server's wait to the next whole second and for
                // the address where nothing listens.
                Assert.True(done.Wait(10000));
                return output.ToString();
            }
            finally
            {
                Console.SetOut(console);
                // This runs even when an assert fails, so port 13 is free for the next test.
                server.Stop();
            }
        }

        [Fact]
        public void TimerTickSetsTheClockByTheServersOffset()
        {
            // Writing a known line first shows whether the tick replaced it.
            Functions.WriteLog("before");
            Sync(42, "0");
            Assert.EndsWith("(42 sec's behind)", ClockSetterTests.LastSync());

            //a day's offset moves the date too
            Assert.StartsWith(ClockSetterTests.DateSet(DateTime.Now.AddDays(1)), Sync(86400, "0"));
        }

        [Fact]
        public void UnhealthyOrUnreachableServersChangeNothing()
        {
            Functions.WriteLog("before");
            // Health code 1 makes the answer count as bad, so the saved line must stay "before".
            Sync(42, "1");
            Assert.Equal("before", ClockSetterTests.LastSync());
        }

        [Fact]
        public void StartArmsTheTimerForADayAndStopEndsIt()
        {
            Program program = new Program();
            Timer timer = Field<Timer>(program, "timer");

            Call(program, "OnStart", new object[] { new string[0] });
            Assert.True(timer.Enabled);
            // One day is 86,400,000 milliseconds.
            Assert.Equal(TimeSpan.FromDays(1).TotalMilliseconds, timer.Interval);

            Call(program, "OnStop");
            Assert.False(timer.Enabled);
            Assert.True(Field<AtomicTimeFetcher>(program, "timeFetcher").cancelled);
        }

        [Fact]
        public void CustomCommandSetsTheIntervalAndOtherNumbersKeepIt()
        {
            Program program = new Program();
            Timer timer = Field<Timer>(program, "timer");

            // Command 133 sets a ten-minute interval and enables the timer.
            Call(program, "OnCustomCommand", 133);
            Assert.Equal(TimeSpan.FromMinutes(10).TotalMilliseconds, timer.Interval);
            Assert.True(timer.Enabled);

            // Command 140 leaves the interval as it was.
            Call(program, "OnCustomCommand", 140);
            Assert.Equal(TimeSpan.FromMinutes(10).TotalMilliseconds, timer.Interval);
            // Stopping the timer keeps it from ticking after the test ends.
            timer.Stop();
        }

        [Fact]
        public void InstallerRunsTheServiceAsLocalSystemWithAutomaticStart()
        {
            WindowsServiceInstaller installer = new WindowsServiceInstaller();
            // Single fails unless there is exactly one service installer.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(Program.serviceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
