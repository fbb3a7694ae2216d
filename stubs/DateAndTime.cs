// Stand-in for the system clock: Microsoft.VisualBasic.DateAndTime, of which the programs set only
// Today and TimeOfDay. Under Mono those setters throw PlatformNotSupportedException, and this machine's
// clock must not be changed by a run or a test, so off Windows the projects compile this class instead:
// it changes nothing and prints the date and the time that it was asked to set.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
    static class DateAndTime
    {
        public static DateTime Today
        {
            set { Console.WriteLine("Date set to " + value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        }

        public static DateTime TimeOfDay
        {
            set { Console.WriteLine("Clock set to " + value.ToString("HH:mm:ss", CultureInfo.InvariantCulture)); }
        }
    }
}
