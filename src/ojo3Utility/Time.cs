/*
 * Measures from construction until MeasureEnd. Until MeasureEnd is called, ToString shows the time
 * still growing.
 */
using System.Diagnostics;

namespace ojo3Utility.Apps
{
    /// <summary>作成から MeasureEnd までの経過時間</summary>
    public class Time
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public void MeasureEnd() => _watch.Stop();

        public override string ToString() => _watch.Elapsed.ToString();
    }
}
