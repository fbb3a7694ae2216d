using System;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace ClockSetter
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args == null || args.Length == 0) return;
            if (string.IsNullOrEmpty(args[0])) return;

            try
            {
                TimeSpan offset = TimeSpan.Parse(args[0]);
                // A zero offset exits without changing the clock or writing anything.
                if (offset.Ticks == 0) return;

                try
                {
                    DateTime dtNow = DateTime.Now;
                    // Today sets the date and TimeOfDay the clock time of the shifted value.
                    DateAndTime.Today = dtNow.Add(offset);
                    DateAndTime.TimeOfDay = dtNow.Add(offset);

                    int secsOffset = (int)Math.Round(offset.TotalSeconds);
                    // A positive offset means the local clock was behind. The seconds are rounded,
                    // so 1.6 s reads "2 sec's behind" and one second "1 sec behind".
                    string strOffset = Math.Abs(secsOffset) + " sec" + (Math.Abs(secsOffset) == 1 ? " " : "'s ") + (secsOffset < 0 ? "ahead" : "behind");
                    string LastSync = "Last Sync: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + ": (" + strOffset + ")";
                    WriteLog(LastSync);
                }
                catch (Exception)
                {
                    // The clock or the registry could not be set.
                    Environment.Exit(1);
                }
            }
            catch (Exception)
            {
            }

            Environment.Exit(0);
        }
        static void WriteLog(string str)
        {

            // Writing under HKLM needs administrator rights; failures are caught by the
            // enclosing catch, which exits 1.
            using (RegistryKey skWRITELocalMachine = Registry.LocalMachine.OpenSubKey("Software", true))
            using (RegistryKey skWRITE = skWRITELocalMachine.CreateSubKey("Sharp World Clock"))
                skWRITE.SetValue("ClockSyncInfo", str);
        }

    }
}
