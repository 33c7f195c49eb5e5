/*
 * Holds a timeout kind, a timeout in milliseconds and a retry limit, defaulting to
 * TimeoutType.None, 1000 ms and zero retries.
 */
using System.Xml.Serialization;

namespace MiteRex.Properties
{
    public class TimeoutSettings
    {



        public TimeoutSettings(TimeoutType timeoutType, int timeout_ms, int maxRetrys)
        {
            MaxRetrys = maxRetrys;
            this.TimeoutType = timeoutType;
            this.Timeout_ms = timeout_ms;
        }
        /// <summary>
        /// Casts the integer straight to TimeoutType, so any value is accepted, including ones that
        /// match no named member.
        /// </summary>
        public TimeoutSettings(int timeoutType, int timeout_ms, int maxRetrys)
        {
            MaxRetrys = maxRetrys;
            this.TimeoutType = (TimeoutType)timeoutType;
            this.Timeout_ms = timeout_ms;
        }



        public TimeoutType TimeoutType = TimeoutType.None;
        public int Timeout_ms = 1000;
        public int MaxRetrys = 0;
    }
}
