// Stand-in for the system clock: Microsoft.VisualBasic.DateAndTime, of which the programs set only
// TimeOfDay. Under Mono that setter throws PlatformNotSupportedException, and this machine's clock
// must not be changed by a run or a test, so off Windows the projects compile this class instead:
// it changes nothing and prints the time that it was asked to set.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
    static class DateAndTime
    {
        public static DateTime TimeOfDay
        {
            set { Console.WriteLine("Clock set to " + value.ToString("HH:mm:ss", CultureInfo.InvariantCulture)); }
        }
    }
}
