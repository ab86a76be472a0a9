using System;
using System.Collections.Generic;

namespace RoR2LatencyMod
{
    // Diagnostic logger. The logging sink and clock are injected so the pure window logic is
    // unit-testable without BepInEx or Unity.
    public sealed class DiagLog
    {
        readonly Action<string> info;
        readonly Action<string> warning;
        readonly Func<double> nowSeconds;
        readonly double throttleSeconds;
        readonly Dictionary<string, double> lastEmitByKey =
            new Dictionary<string, double>(StringComparer.Ordinal);

        public DiagLog(Action<string> info, Action<string> warning, Func<double> nowSeconds,
                       double throttleSeconds = 1.0)
        {
            this.info = info;
            this.warning = warning;
            this.nowSeconds = nowSeconds;
            // A negative window is clamped to zero, so every Throttled call then emits.
            this.throttleSeconds = System.Math.Max(0.0, throttleSeconds);
        }

        public void Info(string message)
        {
            info?.Invoke(message);
        }

        public void Warning(string message)
        {
            warning?.Invoke(message);
        }

        // Emits message at most once per throttleSeconds window for the given key.
        public void Throttled(string key, string message)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            double now = nowSeconds();
            // The window runs from the last emitted call, and suppressed calls do not extend it.
            // With 1 s, calls at 0, 0.6 and 1.2 emit at 0 and 1.2.
            if (lastEmitByKey.TryGetValue(key, out double last) && now < last + throttleSeconds)
            {
                return;
            }

            lastEmitByKey[key] = now;
            info?.Invoke(message);
        }
    }
}
