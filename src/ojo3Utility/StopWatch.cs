/*
 * Start stores a new instance in a shared static field. Stop returns the time since the latest
 * Start without resetting it, or zero if Start never ran.
 */
using System;

namespace ojo3Utility.Apps
{
    /// <summary>最後に Start した時点からの経過時間</summary>
    public class StopWatch
    {
        private static StopWatch _last;

        public DateTime StartTime { get; } = DateTime.Now;

        public static StopWatch Start() => _last = new StopWatch();

        public static TimeSpan Stop() => DateTime.Now - (_last?.StartTime ?? DateTime.Now);
    }
}
