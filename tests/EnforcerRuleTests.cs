/*
 * Table-driven xUnit theories that pin the numbers returned by MeasuredRttEstimator,
 * LatencyEstimator and the static PredictionMath helpers. Each case passes its inputs straight to
 * one call and compares the result to nine decimal places. The latency cases build their estimator
 * through the Estimator helper at the end, which uses fixed delegates and at most one measured
 * round trip. In the case data, NaN stands for "no value".
 */
using System.Globalization;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The rules the Enforcer patches rest on: the latency estimate, the handoff and exit limits,
/// interpolation, the ghost's steps and the local end.
/// </summary>
public class EnforcerRuleTests
{
    private const double Inf = double.PositiveInfinity;
    private const double NaN = double.NaN;

    // Events in order: "E<t>" a dash entered at t, "A<t>" an arrival at t.
    [Theory]
    [InlineData("E0 E0.28 A0.3", 1, 0.3)]
    [InlineData("E0 A0.04 A0.3", 0, NaN)]
    [InlineData("E0 E8.2 A8.4", 1, 0.2)]
    [InlineData("E5 E4 A4.2", 1, 0.2)]
    [InlineData("E0 E0.1 E0.2 E0.3 E0.4 E0.5 E0.6 E0.7 E0.8 A1", 1, 0.9)]
    [InlineData("E0 A0.3 E1 A1.1 E2 A2.2", 3, 0.2)]
    [InlineData("E0 A0.1 E1 A1.4", 2, 0.25)]
    [InlineData("E0 A0.1 E1 A1.2 E2 A2.3 E3 A3.4 E4 A4.5 E5 A5.6", 5, 0.4)]
    public void MeasuredRttPairsEntersWithArrivalsInOrderAndKeepsTheMedianOfTheLastFive(string events, int count, double median)
    {
        // Worked cases: "E0 A0.1 E1 A1.4" gives samples 0.1 and 0.4, whose median is their mean,
        // 0.25. Six pairs of 0.1 to 0.6 keep five samples, 0.2 to 0.6, so the median is 0.4. "E0
        // E8.2 A8.4" yields 0.2, timed from the later enter. Nine enters then A1 yield 0.9, the
        // gap from the second enter.
        var measured = new MeasuredRttEstimator();
        foreach (string item in events.Split(' '))
        {
            // InvariantCulture makes "0.28" parse with a dot under any locale, and Substring(1)
            // drops the E or A tag.
            double time = double.Parse(item.Substring(1), CultureInfo.InvariantCulture);
            if (item[0] == 'E')
            {
                measured.ObserveEnter(time);
            }
            else
            {
                // Only the effect on the estimator is checked, so the sample handed out here is
                // discarded.
                measured.TryConsumeArrival(time, out _);
            }
        }

        Assert.Equal(count, measured.SampleCount);
        // A NaN expected median means TryGetMedian must return false and leave 0 in its out value.
        Assert.Equal(!double.IsNaN(median), measured.TryGetMedian(out double actual));
        Assert.Equal(double.IsNaN(median) ? 0 : median, actual, 9);
    }

    // sample: one measured round trip, or NaN for none; cap: the initial RTT cap.
    [Theory]
    [InlineData(true, 0.2, NaN, 1.0, false, 0.0)]
    [InlineData(false, 0.8, NaN, 0.5, true, 0.25)]
    [InlineData(false, 0.8, NaN, 0.0, true, 0.4)]
    [InlineData(false, 0.2, 0.12, 0.5, true, 0.06)]
    [InlineData(false, 0.8, 0.9, 0.5, true, 0.4)]
    [InlineData(false, 0.0, 0.3, 0.5, true, 0.15)]
    [InlineData(false, NaN, NaN, 0.5, true, 0.0)]
    public void OneWayLatencyIsHalfTheSmallerRoundTripAndCappedUntilMeasured(bool host, double gameRtt, double sample, double cap,
        bool ok, double oneWay)
    {
        // Worked cases: a host gets no latency at all. A client with RTT 0.8, no sample and cap
        // 0.5 gets 0.25, half the cap. A cap of 0 gives 0.4, so a zero cap does not limit. A game
        // RTT of 0 with sample 0.3 gives 0.15, so the zero is passed over.
        LatencyEstimator latency = Estimator(host, gameRtt, sample, cap);
        Assert.Equal(ok, latency.TryGetOneWayLatency(out double actual));
        Assert.Equal(oneWay, actual, 9);
    }

    [Theory]
    [InlineData(false, 0.2, 0.35, true, 0.35)]
    [InlineData(false, 0.0, NaN, false, 0.0)]
    [InlineData(true, 0.2, NaN, false, 0.0)]
    public void TimeoutRoundTripIsTheLargerOfGameAndMeasured(bool host, double gameRtt, double sample, bool ok, double roundTrip)
    {
        // A game RTT of 0.2 with a sample of 0.35 gives the larger value, 0.35. A zero game RTT
        // with no sample, or any host, gives false.
        LatencyEstimator latency = Estimator(host, gameRtt, sample, 0.5);
        Assert.Equal(ok, latency.TryGetTimeoutRoundTrip(out double actual));
        Assert.Equal(roundTrip, actual, 9);
    }

    [Theory]
    [InlineData(-1.5, 1.0, true)]
    [InlineData(-2.5, 0.0, false)]
    [InlineData(0.0, 2.6, false)]
    public void HandoffCatchesUpWithinTwoMetresBehindAndNearTheLine(double along, double lateral, bool caughtUp)
    {
        // Along -1.5 with lateral 1.0 counts as caught up. Along -2.5 is too far behind, and
        // lateral 2.6 is too far from the line.
        Assert.Equal(caughtUp, PredictionMath.HandoffCaughtUp(along, lateral));
    }

    [Theory]
    [InlineData(12.5, 10.0, 12.5, false)]
    [InlineData(23.0, 10.0, 12.5, true)]
    [InlineData(30.1, 40.0, 30.0, true)]
    public void HandoffIsATeleportPastThePredictedTravelPlusMarginOrThirtyMetres(double distance, double predicted, double limit,
        bool teleport)
    {
        // Predicted 10 gives a limit of 12.5, so a distance exactly at the limit is not a
        // teleport. Predicted 40 is held to the 30 m cap.
        Assert.Equal(limit, PredictionMath.HandoffDistanceLimit(predicted), 9);
        Assert.Equal(teleport, PredictionMath.HandoffIsTeleport(distance, predicted));
    }

    [Theory]
    [InlineData(11.0, 0.0, 10.0, true)]
    [InlineData(11.0, NaN, 10.0, true)]
    [InlineData(11.0, 9.0, 10.0, false)]
    public void ExitSmoothingJudgesATeleportByThePredictionOrElseTheFallback(double distance, double predicted, double fallback,
        bool teleport)
    {
        // A predicted distance of 0 or NaN falls back to 10, so 11 is a teleport. Predicted 9 with
        // the same 11 is not.
        Assert.Equal(teleport, PredictionMath.ExitSmoothingIsTeleport(distance, predicted, fallback));
    }

    [Theory]
    [InlineData(0.075, 0.15, 0.5)]
    [InlineData(0.3, 0.15, 1.0)]
    [InlineData(-0.1, 0.15, 0.0)]
    [InlineData(0.0, 0.0, 1.0)]
    public void InterpolationAlphaIsElapsedOverDurationClampedToOne(double elapsed, double duration, double alpha)
    {
        // 0.075 / 0.15 = 0.5. A negative elapsed time gives 0, and a zero duration gives 1 rather
        // than a division by zero.
        Assert.Equal(alpha, PredictionMath.InterpolationAlpha(elapsed, duration), 9);
    }

    [Theory]
    [InlineData(0.05, 0.1)]
    [InlineData(0.15, 0.15)]
    [InlineData(0.3, 0.2)]
    public void InterpolationDurationIsHeldBetweenATenthAndAFifth(double requested, double duration)
    {
        // Requests are clamped to the range 0.1 to 0.2 seconds.
        Assert.Equal(duration, PredictionMath.ClampInterpolationDuration(requested), 9);
    }

    [Theory]
    [InlineData(0.02, 0.24, 0.25, 0.01)]
    [InlineData(0.02, 0.3, 0.25, 0.0)]
    [InlineData(-0.01, 0.0, 0.25, 0.0)]
    [InlineData(0.016, 0.1, 0.6, 0.016)]
    public void GhostStepNeverCarriesTravelPastItsMotion(double delta, double traveled, double cap, double step)
    {
        // With 0.24 of a 0.25 cap already traveled, a 0.02 step is cut to 0.01. Travel past the
        // cap, or a negative delta, gives 0.
        Assert.Equal(step, PredictionMath.GhostStepSeconds(delta, traveled, cap), 9);
    }

    [Theory]
    [InlineData(1.0, 1.2, 0.7)]
    [InlineData(1.0, Inf, 1.0)]
    [InlineData(-1.0, Inf, 0.0)]
    [InlineData(1.0, 0.3, 0.0)]
    public void GhostStepStopsHalfAMetreShortOfAWall(double desired, double wall, double meters)
    {
        // A wall at 1.2 allows 0.7, since the step stops 0.5 short of it. A wall at 0.3 is closer
        // than that margin and allows 0.
        Assert.Equal(meters, PredictionMath.GhostStepWallLimit(desired, wall), 9);
    }

    [Theory]
    [InlineData(20.0, 0.4, Inf, 5.0)]
    [InlineData(20.0, -1.0, Inf, 0.0)]
    [InlineData(20.0, 0.1, 1.5, 1.0)]
    [InlineData(20.0, 0.1, 0.3, 0.0)]
    public void StartLeadIsSpeedTimesCappedLatencyShortOfAWall(double speed, double oneWay, double wall, double meters)
    {
        // 20 × 0.4 gives 5, so the latency is capped at 0.25. 20 × 0.1 = 2 is held to 1.5 - 0.5 =
        // 1 by the wall. A negative latency gives 0.
        Assert.Equal(meters, PredictionMath.StartLeadWithWall(speed, oneWay, wall), 9);
    }

    [Theory]
    [InlineData(0.5, 1.0)]
    [InlineData(1.5, 1.5)]
    [InlineData(25.0, 10.0)]
    [InlineData(NaN, 1.0)]
    public void BuffMultiplierIsHeldBetweenOneAndTen(double requested, double multiplier)
    {
        // NaN falls back to 1, the same as values below the range.
        Assert.Equal(multiplier, PredictionMath.BuffMultiplier(requested), 9);
    }

    [Theory]
    [InlineData(10.0, 0.5, 0.08, 0.45, 10.5)]
    [InlineData(10.0, 0.0, 0.08, 0.45, 10.53)]
    [InlineData(10.0, 0.0, -1.0, 0.45, 10.45)]
    public void LocalEndTriggersAtTheMeasuredMotionOrElseOneWayPlusDash(double start, double motion, double oneWay, double dash,
        double trigger)
    {
        // A measured motion of 0.5 triggers at 10.5. Without it the trigger is 10 + 0.08 + 0.45 =
        // 10.53, and a negative one-way latency counts as 0, giving 10.45.
        Assert.Equal(trigger, PredictionMath.LocalEndTriggerTime(start, motion, oneWay, dash), 9);
    }

    [Theory]
    [InlineData(true, true, 0.4, 5.2, true)]
    [InlineData(false, true, 0.4, 5.2, false)]
    [InlineData(true, false, 0.4, 5.2, false)]
    [InlineData(true, true, -0.1, 5.2, false)]
    [InlineData(true, true, NaN, 5.2, false)]
    [InlineData(true, true, 31.0, 5.2, false)]
    [InlineData(true, true, 29.0, 40.0, true)]
    public void VanillaExitIsAbsorbedOnlyAfterTheLocalEndOfTheSameBodyWithinTheHandoffLimit(bool fired, bool sameBody,
        double residual, double predicted, bool absorb)
    {
        // Residual 29 is absorbed with predicted 40 because the limit is capped at 30. With
        // predicted 5.2, a residual of 31 is not absorbed. A negative or NaN residual is never
        // absorbed.
        Assert.Equal(absorb, PredictionMath.ShouldAbsorbVanillaExit(fired, sameBody, residual, predicted));
    }

    [Theory]
    [InlineData(0.1, 2.5)]
    [InlineData(0.9, 2.7)]
    [InlineData(2.0, 3.0)]
    [InlineData(NaN, 2.5)]
    public void LocalEndLatchIsThreeRoundTripsBetweenTwoAndAHalfAndThreeSeconds(double roundTrip, double seconds)
    {
        // 3 × 0.1 = 0.3 is raised to 2.5, 3 × 0.9 = 2.7 is kept, and 3 × 2 = 6 is lowered to 3.
        // NaN gives 2.5.
        Assert.Equal(seconds, PredictionMath.LocalEndLatchSeconds(roundTrip), 9);
    }

    private static LatencyEstimator Estimator(bool host, double gameRtt, double sample, double cap)
    {
        var measured = new MeasuredRttEstimator();
        if (!double.IsNaN(sample))
        {
            // An enter at time 0 followed by an arrival at `sample` records exactly one round trip
            // of `sample` seconds.
            measured.ObserveEnter(0);
            measured.TryConsumeArrival(sample, out _);
        }

        // Every input is a constant delegate, and the second delegate always returns 0.
        return new LatencyEstimator(() => gameRtt, () => 0, () => host, measured, () => cap);
    }
}
