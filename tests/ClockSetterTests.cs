using System;
using System.Diagnostics;
using System.Globalization;
using AutoClockSetter;
using Microsoft.Win32;
using Xunit;

//the tests share port 13 and the registry value ClockSyncInfo
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ClockSetterTests
    {
        private const string Key = @"Software\Sharp World Clock";
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

        //reads the line that WriteLog saved
        internal static string LastSync()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
                return (string)key.GetValue("ClockSyncInfo");
        }

        //what the clock stand-in prints when the date is set to that of the given time
        internal static string DateSet(DateTime time)
        {
            return "Date set to " + time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        //runs ClockSetter.exe under mono (its Main ends in Environment.Exit) and returns what it printed
        private static string Run(string offset)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "ClockSetter.exe " + offset)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = OutputFolder
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void OffsetShiftsTheClockAndWritesLastSync()
        {
            Functions.WriteLog("before");
            string output = Run("00:00:05");
            TimeSpan expected = DateTime.Now.AddSeconds(5).TimeOfDay;
            const string clockSet = "Clock set to ";
            int clock = output.IndexOf(clockSet);

            Assert.True(clock >= 0);
            Assert.InRange((expected - TimeSpan.Parse(output.Substring(clock + clockSet.Length))).TotalSeconds, 0, 3);
            Assert.EndsWith("(5 sec's behind)", LastSync());

            //an offset past midnight moves the date too
            Assert.StartsWith(DateSet(DateTime.Now.AddDays(1)), Run("1.00:00:00"));
        }

        [Fact]
        public void UnparsableOrZeroOffsetChangesNothing()
        {
            Functions.WriteLog("unchanged");
            foreach (string offset in new[] { "abc", "00:00:00" })
            {
                Assert.Equal("", Run(offset));
                Assert.Equal("unchanged", LastSync());
            }
        }
    }
}
