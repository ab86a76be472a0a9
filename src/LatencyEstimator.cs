/*
 * Computes the one-way latency U = RTT/2 on a client from a game-reported smoothed RTT, read
 * through a delegate, and an optional measured median RTT. TryGetOneWayLatency prefers the smaller
 * of the two, or caps the game value with an optional initial cap while no measured median exists.
 * It records the values it used so Describe can report them. TryGetTimeoutRoundTrip takes the
 * larger value, so timeouts do not expire early. On the host both methods return false and change
 * nothing, and every call re-reads the delegates rather than caching them.
 */
using System;

namespace RoR2LatencyMod
{
    /// <summary>
    /// 读取注入的平滑 RTT（秒），并把它折算成“单向延迟 U = RTT/2”。
    /// </summary>
    public sealed class LatencyEstimator
    {
        private readonly Func<double> readSmoothedRttSeconds;
        private readonly Func<double> nowSeconds;
        private readonly Func<bool> isHost;
        // 可选：初始 RTT 上界（秒）。null 或返回非有限/非正值时视为不限制。
        private readonly Func<double> initialRttCapSeconds;

        /// <summary>
        /// The RTT, clock and host delegates are called without null checks, so all three must be
        /// supplied. The measured estimator and the cap may be null.
        /// </summary>
        public LatencyEstimator(
            Func<double> readSmoothedRttSeconds,
            Func<double> nowSeconds,
            Func<bool> isHost,
            MeasuredRttEstimator measured = null,
            Func<double> initialRttCapSeconds = null)
        {
            this.readSmoothedRttSeconds = readSmoothedRttSeconds;
            this.nowSeconds = nowSeconds;
            this.isHost = isHost;
            this.initialRttCapSeconds = initialRttCapSeconds;
            Measured = measured;
        }

        /// <summary>实测 RTT 估计器（可选）。注入后单向延迟取“游戏上报”与“实测中位数”的较小者。</summary>
        public MeasuredRttEstimator Measured { get; }

        /// <summary>最近一次成功采样的时间戳（秒）。</summary>
        public double LastSampleTimeSeconds { get; private set; }

        /// <summary>最近一次采样时游戏上报的平滑 RTT（秒）。</summary>
        public double LastGameReportedRttSeconds { get; private set; }

        /// <summary>最近一次采样时实测参考 RTT（秒）；没有有效样本时为 NaN。</summary>
        public double LastMeasuredRttSeconds { get; private set; } = double.NaN;

        /// <summary>最近一次采样是否选用了实测值（否则选用了游戏上报值）。</summary>
        public bool LastUsedMeasured { get; private set; }

        public bool TryGetOneWayLatency(out double oneWaySeconds)
        {
            oneWaySeconds = 0.0;
            // Returning here leaves every Last* property untouched, so Describe keeps showing the
            // previous client sample.
            if (this.isHost())
            {
                return false;
            }

            double gameRttSeconds = SanitizeRtt(this.readSmoothedRttSeconds());
            double measuredMedian = 0.0;
            bool haveMeasured = this.Measured != null && this.Measured.TryGetMedian(out measuredMedian);

            double rttSeconds;
            if (haveMeasured)
            {
                // 取较小者：既不天真信任可能滞后、被缓存或虚高的游戏 RTT；也不因为
                // 测量端包含自身处理/代码抖动而永久取 max，导致提前量被高估。
                // 真实 RTT 改善时，较小实测样本会被立即信任，避免旧高值把
                // U 卡在上面。
                this.LastUsedMeasured = gameRttSeconds <= 0.0 || measuredMedian <= gameRttSeconds;
                // Example: game 0.12 s and measured 0.08 s give an RTT of 0.08 s, so U is 0.04 s
                // and LastUsedMeasured is true. A game value of 0, including one sanitized from
                // NaN, falls back to the measured median alone.
                rttSeconds = gameRttSeconds > 0.0
                    ? Math.Min(gameRttSeconds, measuredMedian)
                    : measuredMedian;
            }
            else
            {
                this.LastUsedMeasured = false;
                // Example: game 0.9 s with a cap of 0.5 s gives an RTT of 0.5 s, so U is 0.25 s. A
                // game value of 0 yields U = 0, yet the method still returns true.
                rttSeconds = Math.Min(gameRttSeconds, this.ReadInitialRttCap());
            }

            this.LastGameReportedRttSeconds = gameRttSeconds;
            this.LastMeasuredRttSeconds = haveMeasured ? measuredMedian : double.NaN;
            oneWaySeconds = Math.Max(0.0, rttSeconds) * 0.5;
            // The sample time is taken only after a successful calculation, so it marks the last
            // client sample.
            this.LastSampleTimeSeconds = this.nowSeconds();
            return true;
        }

        /// <summary>
        /// 返回用于 RTT-aware 超时的往返时间。游戏值与实测值可以观察到不同时点的延迟，
        /// 不能像单向补偿那样直接取较小值；超时退出宁可多围观一些，也不能因为保守而误退。
        /// </summary>
        public bool TryGetTimeoutRoundTrip(out double roundTripSeconds)
        {
            roundTripSeconds = 0.0;
            if (this.isHost())
            {
                return false;
            }

            double gameRttSeconds = SanitizeRtt(this.readSmoothedRttSeconds());
            double measuredMedian = 0.0;
            bool haveMeasured = this.Measured != null && this.Measured.TryGetMedian(out measuredMedian);
            // Example: game 0.10 s and measured 0.15 s give 0.15 s. When both are 0, the method
            // returns false.
            roundTripSeconds = Math.Max(gameRttSeconds, haveMeasured ? measuredMedian : 0.0);
            return roundTripSeconds > 0.0;
        }

        /// <summary>诊断摘要：游戏值 / 实测值 / 选用来源。</summary>
        public string Describe()
        {
            string measured = double.IsNaN(this.LastMeasuredRttSeconds)
                ? "none"
                : $"{this.LastMeasuredRttSeconds:F3}s";
            return $"gameRTT={this.LastGameReportedRttSeconds:F3}s measuredRTT={measured} "
                 + $"samples={this.Measured?.SampleCount ?? 0} used={(this.LastUsedMeasured ? "measured" : "game")}";
        }

        /// <summary>
        /// 初始/未知 RTT 的保守上界。返回 +∞ 表示不截断。
        /// 上界只是安全网，一旦拿到实测样本便不再使用。
        /// </summary>
        private double ReadInitialRttCap()
        {
            if (this.initialRttCapSeconds == null)
            {
                return double.PositiveInfinity;
            }

            double cap = this.initialRttCapSeconds();
            // A NaN, infinite or non-positive cap becomes +∞, so the Math.Min call in
            // TryGetOneWayLatency leaves the game RTT uncapped.
            return double.IsNaN(cap) || double.IsInfinity(cap) || cap <= 0.0
                ? double.PositiveInfinity
                : cap;
        }

        private static double SanitizeRtt(double rttSeconds)
        {
            // NaN and infinity become 0, and negative values are raised to 0, so downstream code
            // treats them as "no game RTT".
            return double.IsNaN(rttSeconds) || double.IsInfinity(rttSeconds)
                ? 0.0
                : Math.Max(0.0, rttSeconds);
        }
    }
}
