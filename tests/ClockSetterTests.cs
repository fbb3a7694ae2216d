using System;
using System.Diagnostics;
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

        //Mono keeps a registry key's values per AppDomain while a key to it is open (Functions.WriteLog leaves
        //its keys open) and saves them a few seconds after a change: this saves them now
        private static void SaveRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
                key.Flush();
        }

        //reads the saved value in a new AppDomain
        internal static string LastSync()
        {
            SaveRegistry();
            AppDomain domain = AppDomain.CreateDomain("registry", null, new AppDomainSetup { ApplicationBase = OutputFolder });
            try
            {
                domain.DoCallBack(ReadLastSync);
                return (string)domain.GetData("LastSync");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ReadLastSync()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
                AppDomain.CurrentDomain.SetData("LastSync", key.GetValue("ClockSyncInfo"));
        }

        //runs ClockSetter.exe under mono (its Main ends in Environment.Exit) and returns what it printed
        private static string Run(string offset)
        {
            SaveRegistry();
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

            Assert.StartsWith("Clock set to ", output);
            Assert.InRange((expected - TimeSpan.Parse(output.Substring(13))).TotalSeconds, 0, 3);
            Assert.EndsWith("(5 sec's behind)", LastSync());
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
