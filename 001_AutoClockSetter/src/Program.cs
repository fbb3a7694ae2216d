/*
 * Runs as a Windows service that asks AtomicTimeFetcher for network time on each timer tick and
 * sets the system clock from a usable reply. The timer period defaults to one day and can be
 * changed with custom commands 128 to 133 sent to the service. After each correction, a summary of
 * the offset is written to the registry.
 */
using System;
using System.ServiceProcess;

namespace AutoClockSetter
{
    class Program : ServiceBase
    {
        public static string serviceName = "SWC Auto Clock Setter";

        static void Main(string[] args)
        {
            ServiceBase.Run(new Program());
        }

        private System.Timers.Timer timer = new System.Timers.Timer();
        private AtomicTimeFetcher timeFetcher = new AtomicTimeFetcher();

        //default is 24 hours
        private TimeSpan timeSpan = TimeSpan.FromDays(1);

        private enum Intervals
        {
            Minute10 = 0,
            Minute30,
            Hour1,
            Hour6,
            Hour12,
            Hour24
        }

        public Program()
        {
            ServiceName = serviceName;
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;

            timeFetcher.TimeFetched += new AtomicTimeFetcher.ChangedHandler(timeFetcher_TimeFetched);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            //set the timer
            timer.Interval = timeSpan.TotalMilliseconds;
            
            //start it
            timer.Start();
        }

        protected override void OnStop()
        {
            base.OnStop();
            
            //stop the timer
            timer.Stop();
            timer.Dispose();

            //force the fetcher to stop
            timeFetcher.CancelAll();
        }

        protected override void OnCustomCommand(int command)
        {
            //use 128 - 133 for command numbers
            base.OnCustomCommand(command);

            // Commands 128 to 133 become 0 to 5. Any other number leaves timeSpan unchanged,
            // though the timer is still restarted.
            timeSpan = TimeSpanFromCommand(command - 128);

            //stop the timer
            timer.Stop();

            //set the interval
            timer.Interval = timeSpan.TotalMilliseconds;

            //start the timer again
            timer.Start();
        }

        private TimeSpan TimeSpanFromCommand(int n)
        {
            TimeSpan result = timeSpan;

            // The values run from 0 for 24 hours down to 5 for 10 minutes; for example, command
            // 131 gives 3 and a one-hour interval.
            switch(n)
            {
                case 0:
                    result = TimeSpan.FromDays(1);
                    break;
                case 1:
                    result = TimeSpan.FromHours(12);
                    break;
                case 2:
                    result = TimeSpan.FromHours(6);
                    break;
                case 3:
                    result = TimeSpan.FromHours(1);
                    break;
                case 4:
                    result = TimeSpan.FromMinutes(30);
                    break;
                case 5:
                    result = TimeSpan.FromMinutes(10);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Each tick starts a new query round, and its results come back through
        /// timeFetcher_TimeFetched.
        /// </summary>
        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //send in the request
            timeFetcher.Init();
        }

        /// <summary>
        /// Runs once for each completed query, including failed ones, which are ignored here.
        /// </summary>
        void timeFetcher_TimeFetched(object sender, EventArgs e)
        {
            ServerDateTime dt = timeFetcher.Response;

            if (dt.dateTime == DateTime.MinValue)
                return;

            // The server time is taken as UTC. For example, server 12:00:05 against UtcNow
            // 12:00:02 gives +3 seconds, which means the local clock is behind.
            TimeSpan ts = new TimeSpan(dt.dateTime.Ticks - DateTime.UtcNow.Ticks);
            int totalSeconds = (int)Math.Round(ts.TotalSeconds);

            // Offsets that round to zero seconds leave both the clock and the log untouched.
            if (totalSeconds == 0)
                return;

            try
            {
                // The offset is added to local time so the clock is set in local terms. A failure
                // to set it is ignored, and the log is still written.
                DateTime corrected = DateTime.Now.Add(ts);
                Microsoft.VisualBasic.DateAndTime.Today = corrected;
                Microsoft.VisualBasic.DateAndTime.TimeOfDay = corrected;
            }
            catch { }

            // For 3 this reads "3 sec's behind"; for -1 it reads "1 sec ahead".
            string secsTxt = Math.Abs(totalSeconds) + " sec" + (Math.Abs(totalSeconds) == 1 ? " " : "'s ") + (totalSeconds < 0 ? "ahead" : "behind");
            string str = "Last Sync: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + ": (" + secsTxt + ")";

            Functions.WriteLog(str);
        }
    }

    public static class Functions
    {
        public static void WriteLog(string str)
        {
            // Stores the sync summary as a value under a subkey of HKLM\Software and creates the
            // subkey if needed. Opening it for writing needs administrative rights, such as those
            // of the LocalSystem account the installer sets.
            using (Microsoft.Win32.RegistryKey localMachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true))
            using (Microsoft.Win32.RegistryKey t = localMachineKey.CreateSubKey("Sharp World Clock"))
                t.SetValue("ClockSyncInfo", str);
        }
        public static void WriteDebugText(string str)
        {
            System.IO.File.WriteAllText(@"C:\TEMP\info.txt", str);
        }
    }
}
