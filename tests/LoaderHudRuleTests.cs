using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The rules the Loader HUD rows rest on: the HUD math, the motion sampling of a remote body and
/// the punch tracker.
/// </summary>
public class LoaderHudRuleTests
{
    private const double Inf = double.PositiveInfinity;
    private const double NaN = double.NaN;

    [Theory]
    [InlineData(0d, 10d, 12d, 0.1d, 6.988)] // 1 - e^-1.2 of the gap
    [InlineData(5d, 10d, 12d, -0.1d, 5d)] // time running back takes no step
    [InlineData(5d, 10d, 0d, 0.1d, 5d)] // no rate, no step
    [InlineData(NaN, 10d, 12d, 0.1d, 10d)] // a broken current jumps to the target
    public void DampTowardClosesAShareOfTheGapSetByRateAndTime(double current, double target, double rate, double delta, double expected)
    {
        Assert.Equal(expected, LoaderHudMath.DampToward(current, target, rate, delta), 3);
    }

    [Theory]
    [InlineData(0.1d, -0.2d, 2d, 96d, -108d)]
    [InlineData(0.1d, 0.5d, 0d, 192d, 540d)] // a UI scale of zero counts as 1
    [InlineData(NaN, 0.5d, 1d, 0d, 540d)]
    public void AnchorOffsetsAreFractionsOfTheParentInItsUnits(double x, double y, double uiScale, double expectedX, double expectedY)
    {
        Vec2 offset = LoaderHudMath.AnchorPixelOffset(x, y, 1920d, 1080d, uiScale);
        Assert.Equal((expectedX, expectedY), (offset.X, offset.Y));
    }

    [Theory]
    [InlineData(5d, 3.25d, 1.75d)]
    [InlineData(5d, 7d, 0d)]
    [InlineData(5d, -1d, 5d)]
    [InlineData(0d, 1d, 0d)]
    [InlineData(5d, NaN, 5d)]
    public void RemainingSecondsStayWithinTheLifetime(double lifetime, double elapsed, double expected)
    {
        Assert.Equal(expected, LoaderHudMath.RemainingSeconds(lifetime, elapsed));
    }

    [Theory]
    [InlineData(1d / 3d, 0.2d, 0.4d, 0.6d)] // at the danger fraction: the base colour
    [InlineData(1d / 6d, 0.6d, 0.2d, 0.3d)] // half way to red
    [InlineData(NaN, 0.2d, 0.4d, 0.6d)]
    public void HookTimeColourBlendsFromTheBaseToRedUnderAThird(double fraction, double r, double g, double b)
    {
        RgbColor colour = LoaderHudMath.RemainingTimeColor(new RgbColor(0.2d, 0.4d, 0.6d), fraction);
        Assert.Equal((r, g, b), (Math.Round(colour.R, 6), Math.Round(colour.G, 6), Math.Round(colour.B, 6)));
    }

    [Theory]
    [InlineData(4d, 50d, 20d, 12d, 9.81d, 100d, 9800d)] // the rope caps the height
    [InlineData(4d, 50d, 20d, Inf, 9.81d, 100d, 13000d)] // an unmeasured rope caps nothing
    [InlineData(4d, 0d, 20d, 0d, 30d, 10d, 2400d)] // gravity when it is the larger
    [InlineData(-4d, 50d, 20d, 30d, 9.81d, 100d, 0d)]
    public void GrappleEnergyIsKineticPlusPotentialOverTheCappedHeight(double mass, double speed, double height, double rope,
        double gravity, double slam, double expected)
    {
        Assert.Equal(expected, LoaderHudMath.GrappleEnergy(mass, speed, height, rope, gravity, slam), 6);
    }

    [Theory]
    [InlineData(20d, 26d)]
    [InlineData(80d, 32d)]
    [InlineData(-5d, 20d)]
    public void SpeedFontGrowsLinearlyToItsMaximumAt40MetersPerSecond(double speed, double expected)
    {
        Assert.Equal(expected, LoaderHudMath.SpeedFontSize(speed, 20d, 32d));
    }

    [Theory]
    [InlineData(3d, 4d, 12d, 0d, 0d, 1d, 12d / 13d)]
    [InlineData(0d, 0d, 0d, 1d, 0d, 0d, 0d)]
    [InlineData(Inf, 0d, 0d, 1d, 0d, 0d, 0d)]
    public void DirectionDotIsTheCosineOrZeroWithoutADirection(double ax, double ay, double az, double bx, double by, double bz, double expected)
    {
        Assert.Equal(expected, LoaderHudMath.DirectionDot(new Vec3(ax, ay, az), new Vec3(bx, by, bz)), 12);
    }

    [Theory]
    [InlineData(-0.5d, 1d, 0.5d)] // half way from red (-1) to yellow (0)
    [InlineData(0.5d, 0.5d, 1d)] // half way from yellow (0) to green (1)
    [InlineData(NaN, 1d, 1d)]
    public void ArrowColourRunsFromRedThroughYellowToGreenWithTheAimDot(double dot, double r, double g)
    {
        RgbColor colour = LoaderVelocityIconMath.AimColor(dot);
        Assert.Equal((r, g, 0d), (colour.R, colour.G, colour.B));
    }

    [Theory]
    [InlineData(-5d, 0d)]
    [InlineData(5d, 0.15625d)]
    [InlineData(25d, 1d)]
    [InlineData(NaN, 0d)]
    public void ArrowFadesInWithASmoothstepUpTo20MetersPerSecond(double speed, double expected)
    {
        Assert.Equal(expected, LoaderVelocityIconMath.Visibility(speed));
    }

    // Hits are "punch:hitTime:slamTime:speed"; records print as speed, with * when slammed first.
    [Theory]
    [InlineData("1:1:NaN:10 2:3:NaN:20 3:2:NaN:30", 2, "20 30")] // newest first, at most count
    [InlineData("1:1:NaN:10 1:2:NaN:11", 3, "11")] // one record a punch
    [InlineData("1:2:2:10 2:3:4:20", 3, "20 10*")] // slammed first when the slam came at or before the hit
    [InlineData("1:1:NaN:10 2:1:NaN:20", 3, "20 10")] // equal times: the later entry first
    [InlineData("1:1:NaN:10", 0, "")]
    public void PunchRecordsAreTheNewestHitOfEachPunch(string hits, int count, string expected)
    {
        List<PunchHit> list = hits.Split(' ').Select(hit => hit.Split(':').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray())
            .Select(part => new PunchHit((int)part[0], part[1], part[2], part[3], 0d)).ToList();
        Assert.Equal(expected, Print(LoaderHudMath.BuildPunchRecords(list, count)));
    }

    private static string Print(PunchRecord[] records) =>
        string.Join(" ", records.Select(record => record.Speed.ToString(CultureInfo.InvariantCulture) + (record.SlammedFirst ? "*" : string.Empty)));

    [Theory]
    [InlineData(5d, 3.5d, 0.3d)]
    [InlineData(0d, 1d, 0d)]
    [InlineData(Inf, 1d, 0d)]
    public void RemainingFractionIsTheShareOfAFiniteLifetimeLeft(double lifetime, double elapsed, double expected)
    {
        Assert.Equal(expected, LoaderHudGrappleDurationMath.RemainingFraction(lifetime, elapsed), 12);
    }

    [Theory]
    [InlineData(0d, true)]
    [InlineData(1d / 3d, false)]
    [InlineData(NaN, false)]
    public void DangerIsUnderAThirdOfTheLifetimeLeft(double fraction, bool expected)
    {
        Assert.Equal(expected, LoaderHudGrappleDurationMath.IsDanger(fraction));
    }

    [Theory]
    [InlineData(1d, 0d, 0d, 4d, 3.5d, 0d, 0d, 1d, 0d, 0.5d, 5d)] // contact (4, 4, 0)
    [InlineData(0d, 0d, 0d, NaN, 0d, 0d, 0d, 1d, 0d, 0.1d, NaN)]
    [InlineData(0d, 0d, 0d, 1e200, 0d, 0d, 0d, 1d, 0d, 0.1d, NaN)] // the square overflows
    public void HookDistanceRunsFromTheAimOriginToTheContactPoint(double ax, double ay, double az, double hx, double hy, double hz,
        double ux, double uy, double uz, double offset, double expected)
    {
        Assert.Equal(expected, LoaderHudGrappleLengthMath.HookDistance(new Vec3(ax, ay, az), new Vec3(hx, hy, hz), new Vec3(ux, uy, uz), offset));
    }

    [Theory]
    [InlineData(NaN, 0.5d)]
    [InlineData(0.2d, 0.5d)]
    [InlineData(20d, 20d)]
    public void EnergyHeightHasAHalfMeterFloor(double height, double expected)
    {
        Assert.Equal(expected, LoaderGrappleEnergyMath.SafeHeight(height));
    }

    [Theory]
    [InlineData(NaN, 0d)]
    [InlineData(-5d, 0d)]
    [InlineData(Inf, 1e9)]
    [InlineData(5d, 5d)]
    public void EnergyIsHeldBetweenZeroAndAGigajoule(double joules, double expected)
    {
        Assert.Equal(expected, LoaderGrappleEnergyMath.ClampJoules(joules));
    }

    [Theory]
    [InlineData(2345678d, "2.35 MJ")]
    [InlineData(12340d, "12.3 kJ")]
    [InlineData(999.6d, "1000 J")]
    public void EnergyIsShownInJoulesKilojoulesOrMegajoules(double joules, string expected)
    {
        Assert.Equal(expected, LoaderGrappleEnergyMath.FormatJoules(joules));
    }

    [Theory]
    [InlineData(20d, 20d, 32d, 1.3d)]
    [InlineData(20d, 20d, 10d, 1d)] // a maximum under the base is raised to it
    [InlineData(20d, 0d, 32d, 1d)]
    public void SpeedFontScaleIsTheSizeOverTheBase(double speed, double baseSize, double maxSize, double expected)
    {
        Assert.Equal(expected, LoaderHudSpeedTextMath.FontScale(speed, baseSize, maxSize), 12);
    }

    [Theory]
    [InlineData(0.5d, 0.016d, 31.25d)]
    [InlineData(0.5d, 0d, 0d)]
    [InlineData(-0.5d, 0.016d, 0d)]
    public void PositionDeltaSpeedIsDistanceOverTime(double distance, double delta, double expected)
    {
        Assert.Equal(expected, LoaderHudSpeedTextMath.PositionDeltaSpeed(distance, delta), 12);
    }

    [Theory]
    [InlineData(12.34d, 0.876d, "12.3 m/s", "0.88")]
    [InlineData(NaN, -1.3d, "0.0 m/s", "-1.00")]
    [InlineData(-2d, NaN, "0.0 m/s", "0.00")]
    public void SpeedAndAimDotAreFormattedInvariantAndHeld(double speed, double dot, string speedText, string dotText)
    {
        Assert.Equal((speedText, dotText), (LoaderHudSpeedTextMath.FormatSpeed(speed), LoaderHudSpeedTextMath.FormatAimDot(dot)));
    }

    [Theory]
    [InlineData(1.234d, "1.23s", 12.345d, "12.3 m")]
    [InlineData(-1d, "0.00s", NaN, "0.0 m")]
    public void HookTimeAndLengthAreFormattedInvariantAndNeverNegative(double seconds, string secondsText, double meters, string metersText)
    {
        Assert.Equal((secondsText, metersText),
            (LoaderHudGrappleDurationMath.FormatSeconds(seconds), LoaderHudGrappleLengthMath.FormatMeters(meters)));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(5, 5)]
    [InlineData(11, 10)]
    public void PunchRecordCountIsHeldFromOneToTen(int count, int expected)
    {
        Assert.Equal(expected, LoaderHudPunchRecordMath.ClampRecordCount(count));
    }

    [Theory]
    [InlineData(23.46d, 0.876d, false, "23.5 m/s  0.88")]
    [InlineData(10d, -1d, true, "10.0 m/s  -1.00 *")]
    public void PunchRecordLineShowsSpeedAimDotAndTheSlamMark(double speed, double dot, bool slammed, string expected)
    {
        Assert.Equal(expected, LoaderHudPunchRecordMath.FormatRecordLine(new PunchRecord(speed, dot, slammed)));
    }

    // A remote Loader moves the given meters along z on each 0.04 s frame after the first reading.
    [Theory]
    [InlineData("", "0.0 m/s")] // the first reading only seeds the baseline
    [InlineData("1", "25.0 m/s")]
    [InlineData("1 0 0", "25.0 m/s")] // unchanged positions hold the last speed for 0.1 s
    [InlineData("1 0 0 0", "0.0 m/s")] // then it clears
    [InlineData("0 1", "12.5 m/s")] // a move is spread over the frames since the last change
    [InlineData("1 0 0 0 1", "25.0 m/s")] // after a clear the next move counts over one frame
    public void RemoteSpeedComesFromPositionChangesHeldThroughSnapshotGaps(string moves, string expected)
    {
        CharacterBody body = World.Loader(false, new Vector3(4100f, 0f, 0f));
        HUD hud = LoaderHudTests.Hud(body);
        try
        {
            Frame.Step(0.04f);
            foreach (string move in moves.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                body.transform.position += new Vector3(0f, 0f, float.Parse(move, CultureInfo.InvariantCulture));
                Frame.Step(0.04f);
            }

            Assert.Equal("Speed\n" + expected, LoaderHudTests.Shown(hud, "SpeedText"));
        }
        finally
        {
            UnityEngine.Object.Destroy(hud.gameObject);
            UnityEngine.Object.Destroy(body.gameObject);
        }
    }

    // Body 1's punches have speeds 1, 2, ... in order: P begins one, Q begins one on body 2,
    // H<t> is a hit, S<t> a slam that hit and M<t> one that missed.
    [Theory]
    [InlineData("Q H1", "")] // no punch of this body, no record
    [InlineData("P H1 H2", "1")] // the first hit of a punch only
    [InlineData("P S1 H2", "1*")]
    [InlineData("P M1 H2", "1")]
    [InlineData("P S1 S3 H2", "1*")] // the first slam is kept
    [InlineData("P H1 S2 P H3", "2 1")] // a new punch forgets the last one's slam
    public void TrackerRecordsTheFirstHitOfEachPunchAndASlamBeforeIt(string script, string expected)
    {
        var tracker = new LoaderHudPunchTracker();
        int punches = 0;
        foreach (string step in script.Split(' '))
        {
            double time = step.Length > 1 ? double.Parse(step.Substring(1), CultureInfo.InvariantCulture) : 0d;
            switch (step[0])
            {
                case 'P': tracker.BeginPunch(1, ++punches, 0d); break;
                case 'Q': tracker.BeginPunch(2, 99d, 0d); break;
                case 'H': tracker.TryRecordHit(1, time); break;
                case 'S': tracker.ObserveSlam(1, time, true); break;
                case 'M': tracker.ObserveSlam(1, time, false); break;
            }
        }

        Assert.Equal(expected, Print(tracker.Snapshot(1, 10)));
    }

    [Fact]
    public void ClearingTheTrackerForgetsItsHitsAndChangesItsVersion()
    {
        var tracker = new LoaderHudPunchTracker();
        tracker.BeginPunch(1, 10d, 0d);
        tracker.TryRecordHit(1, 1d);
        int version = tracker.Version;
        tracker.Clear();
        Assert.NotEqual(version, tracker.Version);
        Assert.Empty(tracker.Snapshot(1, 10));
    }
}
