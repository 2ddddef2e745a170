/*
 * Records how long each start-up step took, as the gap since the previous Mark. The first Complete
 * appends one line to the application log with the total and every step, and later Complete calls
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    /// <summary>Milliseconds of each start step, written as one line to the application log.</summary>
    public sealed class StartupTiming
    {
        private readonly string _name;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly List<string> _marks = new List<string>();
        private long _last;
        private bool _completed;

        public StartupTiming(string name) { _name = name; }

        public void Mark(string step)
        {
            long now = _watch.ElapsedMilliseconds;
            // Each entry holds the gap since the previous mark, e.g. marks at 120 and 450 ms give
            // "a=120ms; b=330ms".
            lock (_marks) _marks.Add(step + "=" + (now - _last) + "ms");
            _last = now;
        }

        public void Complete(string step)
        {
            lock (_marks)
            {
                if (_completed) return;
                _completed = true;
            }
            Mark(step);
            try
            {
                File.AppendAllText(AppPaths.ApplicationLogPath, DateTime.Now.ToString("O") + " [" + _name + "] total=" + _watch.ElapsedMilliseconds + "ms; " + string.Join("; ", _marks.ToArray()) + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
