// Stand-in for the outside library Telderix.Applications.Common: IntervalTimer measures from its
// creation until Stop.
using System;
using System.Diagnostics;

namespace Telderix.Applications.Common
{
    public class IntervalTimer
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public TimeSpan Interval
        {
            get { return stopwatch.Elapsed; }
        }

        public void Stop()
        {
            stopwatch.Stop();
        }

        public override string ToString()
        {
            return Interval.ToString();
        }
    }
}
