/*
 * Pairs a server name with the time it reported; an empty name and DateTime.MinValue mean failure.
 */
using System;

namespace AutoClockSetter
{
    public class ServerDateTime
    {
        public string server { get; set; }
        public DateTime dateTime { get; set; }

        public ServerDateTime(string s, DateTime dt)
        {
            server = s;
            dateTime = dt;
        }
    }
}
