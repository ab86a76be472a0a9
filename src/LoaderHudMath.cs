using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Per-body motion state kept between frames by LoaderHudMotion.TryGetVelocity. default is
    /// the empty sample.
    /// </summary>
    internal struct LoaderHudMotionSample
    {
        public CharacterBody Body;
        public IPhysMotor Motor;
        public bool HasPreviousPosition;
        public Vector3 PreviousPosition;
        public Vector3 Velocity;
        public float ElapsedSinceSample;
        public float ElapsedSinceChange;
    }

    /// <summary>
    /// Stateless math for the Loader HUD over plain doubles. Like PredictionMath, NaN or infinite
    /// input turns into zero or a fixed fallback.
    /// </summary>
    public static class LoaderHudMath
    {
        /// <summary>
        /// The speed at which SpeedFontSize reaches its maximum size.
        /// </summary>
        public const double FontReferenceSpeedMetersPerSecond = 40d;

        public static double Clamp01(double value)
        {
            if (double.IsNaN(value))
            {
                return 0d;
            }

            return value < 0d ? 0d : value > 1d ? 1d : value;
        }

        /// <summary>
        /// Moves current toward target by 1 - e^(-rate x delta), so the approach is the same at
        /// any frame rate. For example, rate 12 over 0.1 s covers 70% of the gap. A non-positive
        /// or non-finite delta, or a rate that is not positive, takes no step.
        /// </summary>
        public static double DampToward(double current, double target, double rate, double deltaSeconds)
        {
            if (!(deltaSeconds > 0d) || double.IsInfinity(deltaSeconds) || !(rate > 0d) || double.IsNaN(target))
            {
                return current;
            }

            if (double.IsNaN(current) || double.IsInfinity(current))
            {
                return target;
            }

            return current + ((target - current) * (1d - Math.Exp(-rate * deltaSeconds)));
        }

        /// <summary>
        /// Offsets are fractions of the parent size; the result is in the parent's units, pixels
        /// divided by uiScale. For example, 0.1 of a 1920-wide parent at scale 2 gives 96.
        /// </summary>
        public static Vec2 AnchorPixelOffset(double offsetX, double offsetY, double parentWidth, double parentHeight,
            double uiScale)
        {
            double scale = uiScale > 0d && !double.IsInfinity(uiScale) ? uiScale : 1d;
            return new Vec2(
                FiniteOrZero(FiniteOrZero(offsetX) * FiniteOrZero(parentWidth) / scale),
                FiniteOrZero(FiniteOrZero(offsetY) * FiniteOrZero(parentHeight) / scale));
        }

        /// <summary>
        /// Lifetime less elapsed, held to [0, lifetime]. A non-positive lifetime leaves 0.
        /// </summary>
        public static double RemainingSeconds(double lifetimeSeconds, double elapsedSeconds)
        {
            double lifetime = FiniteOrZero(lifetimeSeconds);
            if (lifetime <= 0d)
            {
                return 0d;
            }

            return Math.Min(Math.Max(lifetime - FiniteOrZero(elapsedSeconds), 0d), lifetime);
        }

        /// <summary>
        /// The base colour at or above the danger fraction; below it the colour blends toward red,
        /// reaching pure red at 0. NaN counts as safe.
        /// </summary>
        public static RgbColor RemainingTimeColor(RgbColor baseColor, double remainingFraction)
        {
            if (double.IsNaN(remainingFraction) || remainingFraction >= LoaderHudGrappleDurationMath.DangerFraction)
            {
                return baseColor;
            }

            double t = Clamp01(remainingFraction / LoaderHudGrappleDurationMath.DangerFraction);
            return new RgbColor(
                1d + ((baseColor.R - 1d) * t),
                baseColor.G * t,
                baseColor.B * t);
        }

        /// <summary>
        /// Kinetic energy 1/2 m v^2 plus the potential m a h, with a the larger of gravity and the
        /// slam acceleration, and h no more than a finite positive rope length.
        /// </summary>
        public static double GrappleEnergy(double mass, double speed, double heightMeters, double ropeLengthMeters,
            double gravityAcceleration, double slamAcceleration)
        {
            double m = Math.Max(0d, FiniteOrZero(mass));
            double v = FiniteOrZero(speed);
            double h = Math.Max(0d, FiniteOrZero(heightMeters));
            if (ropeLengthMeters > 0d && !double.IsInfinity(ropeLengthMeters))
            {
                h = Math.Min(h, ropeLengthMeters);
            }

            double a = Math.Max(0d, Math.Max(FiniteOrZero(gravityAcceleration), FiniteOrZero(slamAcceleration)));
            return (0.5d * m * v * v) + (m * a * h);
        }

        /// <summary>
        /// Base size at rest, rising linearly to maxSize at FontReferenceSpeedMetersPerSecond.
        /// </summary>
        public static double SpeedFontSize(double speedMetersPerSecond, double baseSize, double maxSize)
        {
            double progress = Clamp01(speedMetersPerSecond / FontReferenceSpeedMetersPerSecond);
            return baseSize + ((maxSize - baseSize) * progress);
        }

        /// <summary>
        /// Cosine of the angle between two directions, or 0 when either is zero or not finite.
        /// </summary>
        public static double DirectionDot(Vec3 a, Vec3 b)
        {
            double lengths = Math.Sqrt(((a.X * a.X) + (a.Y * a.Y) + (a.Z * a.Z)) * ((b.X * b.X) + (b.Y * b.Y) + (b.Z * b.Z)));
            if (!(lengths > 0d) || double.IsInfinity(lengths))
            {
                return 0d;
            }

            double dot = ((a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z)) / lengths;
            return Math.Min(Math.Max(dot, -1d), 1d);
        }

        /// <summary>
        /// Red at 0, yellow at 0.5, green at 1.
        /// </summary>
        public static RgbColor AimAlignmentColor(double t)
        {
            double value = Clamp01(t);
            return value < 0.5d
                ? new RgbColor(1d, 2d * value, 0d)
                : new RgbColor(2d * (1d - value), 1d, 0d);
        }

        /// <summary>
        /// Newest hit first, one record per punch id, at most count records. A punch counts as
        /// slammed first when its slam came at or before the hit.
        /// </summary>
        public static PunchRecord[] BuildPunchRecords(IReadOnlyList<PunchHit> hits, int count)
        {
            if (hits == null || count <= 0)
            {
                return [];
            }

            var order = new List<int>(hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                order.Add(i);
            }

            // Later hits first; equal times keep the later list entry first.
            order.Sort((left, right) =>
            {
                int byTime = hits[right].HitSeconds.CompareTo(hits[left].HitSeconds);
                return byTime != 0 ? byTime : right.CompareTo(left);
            });
            var records = new List<PunchRecord>(Math.Min(count, hits.Count));
            var seen = new HashSet<int>();
            foreach (int index in order)
            {
                PunchHit hit = hits[index];
                if (!seen.Add(hit.PunchId))
                {
                    continue;
                }

                records.Add(new PunchRecord(hit.Speed, hit.AimDot, hit.SlamSeconds <= hit.HitSeconds));
                if (records.Count == count)
                {
                    break;
                }
            }

            return records.ToArray();
        }

        private static double FiniteOrZero(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0d : value;
        }
    }
}
