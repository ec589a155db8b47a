/*
 * Timings of one operation: the instance measures named steps and logs them with the total at
 * Debug level when disposed. Inside a Details scope, MeasureDetail and CountDetail add up the time
 * and the number of calls per label across the code called in that scope; the sums are logged when
 * the scope ends. Outside a Details scope they cost nothing and log nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace SOLRONIX.Infrastructure.Logging
{
    internal sealed class PerformanceLog : IDisposable
    {
        [ThreadStatic]
        private static DetailScope _details;

        private readonly string _name;
        private readonly Stopwatch _total = Stopwatch.StartNew();
        private readonly List<KeyValuePair<string, TimeSpan>> _steps = new List<KeyValuePair<string, TimeSpan>>();
        private bool _disposed;

        internal PerformanceLog(string name)
        {
            _name = name;
        }

        internal IDisposable Measure(string step)
        {
            var watch = Stopwatch.StartNew();
            return new Scope(() =>
            {
                watch.Stop();
                _steps.Add(new KeyValuePair<string, TimeSpan>(step, watch.Elapsed));
            });
        }

        internal IDisposable Details(string scope)
        {
            var previous = _details;
            var current = new DetailScope();
            _details = current;
            return new Scope(() =>
            {
                _details = previous;
                if (current.Times.Count > 0 || current.Counts.Count > 0)
                {
                    Logger.Write(_name + " / " + scope + " details:" + current.Format(), LogLevel.Debug);
                }
            });
        }

        internal static DetailMeasurement MeasureDetail(string label)
        {
            return new DetailMeasurement(_details, label);
        }

        internal static void CountDetail(string label)
        {
            var details = _details;
            if (details == null)
            {
                return;
            }
            details.Counts.TryGetValue(label, out int count);
            details.Counts[label] = count + 1;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _total.Stop();
            var text = new StringBuilder();
            text.Append(_name).Append(": ").Append(_total.ElapsedMilliseconds).Append(" ms");
            foreach (var step in _steps)
            {
                text.Append(Environment.NewLine).Append("  ").Append(step.Key).Append(": ").Append((long)step.Value.TotalMilliseconds).Append(" ms");
            }
            Logger.Write(text.ToString(), LogLevel.Debug);
        }

        internal sealed class DetailMeasurement : IDisposable
        {
            private readonly DetailScope _scope;
            private readonly string _label;
            private readonly Stopwatch _watch;

            internal DetailMeasurement(DetailScope scope, string label)
            {
                _scope = scope;
                _label = label;
                _watch = scope == null ? null : Stopwatch.StartNew();
            }

            public void Dispose()
            {
                if (_scope == null || _watch == null || !_watch.IsRunning)
                {
                    return;
                }
                _watch.Stop();
                _scope.Add(_label, _watch.Elapsed);
            }
        }

        internal sealed class DetailScope
        {
            internal readonly Dictionary<string, TimeSpan> Times = new Dictionary<string, TimeSpan>();
            internal readonly Dictionary<string, int> Calls = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

            internal void Add(string label, TimeSpan elapsed)
            {
                Times.TryGetValue(label, out TimeSpan total);
                Times[label] = total + elapsed;
                Calls.TryGetValue(label, out int calls);
                Calls[label] = calls + 1;
            }

            internal string Format()
            {
                var text = new StringBuilder();
                foreach (var entry in Times.OrderByDescending(e => e.Value))
                {
                    text.Append(Environment.NewLine).Append("  ").Append(entry.Key).Append(": ")
                        .Append((long)entry.Value.TotalMilliseconds).Append(" ms, ").Append(Calls[entry.Key]).Append(" calls");
                }
                foreach (var entry in Counts)
                {
                    text.Append(Environment.NewLine).Append("  ").Append(entry.Key).Append(": ").Append(entry.Value);
                }
                return text.ToString();
            }
        }

        private sealed class Scope : IDisposable
        {
            private Action _onDispose;

            internal Scope(Action onDispose)
            {
                _onDispose = onDispose;
            }

            public void Dispose()
            {
                var action = _onDispose;
                _onDispose = null;
                action?.Invoke();
            }
        }
    }
}
