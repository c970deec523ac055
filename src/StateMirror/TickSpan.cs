/*
 * Measures milliseconds elapsed since a start read from Environment.TickCount, which is set at
 * construction and again by ResetToNow, and keeps the result correct when the counter wraps.
 */
using System;

namespace StateMirror
{
    public class TickSpan
    {
        private int _startTicks;

        public TickSpan()
        {
            _startTicks = Environment.TickCount;
        }

        public void ResetToNow()
        {
            _startTicks = Environment.TickCount;
        }

        public uint Elapsed
        {
            get
            {
                return ElapsedFrom(_startTicks);
            }
        }

        public static uint ElapsedFrom(int startTicks)
        {
            int current = Environment.TickCount;
            // Wrap case, e.g. start int.MaxValue−9 and current int.MinValue+5 give 9+5+1 = 15;
            // spans longer than about 49.7 days cannot be told apart.
            if (current < startTicks)
            {
                // Environment.TickCount rolled over
                return (uint)(int.MaxValue - startTicks + current - int.MinValue + 1);
            }
            else
            {
                return (uint)(current - startTicks);
            }
        }
    }
}
