/*
 * Immutable double-based value types passed between the HUD code and LoaderHudMath. Vec2 and Vec3
 * carry positions and offsets.
 */
using UnityEngine;

namespace RoR2LatencyMod;

public readonly struct Vec2
{
    public readonly double X;
    public readonly double Y;

    public Vec2(double x, double y)
    {
        X = x;
        Y = y;
    }
}

public readonly struct Vec3
{
    public readonly double X;
    public readonly double Y;
    public readonly double Z;

    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

/// <summary>
/// Each channel goes through LoaderHudMath.Clamp01 as it is stored, so every RgbColor holds the
/// clamped channels.
/// </summary>
public readonly struct RgbColor
{
    public readonly double R;
    public readonly double G;
    public readonly double B;

    public RgbColor(double r, double g, double b)
    {
        R = LoaderHudMath.Clamp01(r);
        G = LoaderHudMath.Clamp01(g);
        B = LoaderHudMath.Clamp01(b);
    }
}

/// <summary>
/// Holds timing, speed and aim values for one punch, identified by PunchId.
/// </summary>
public readonly struct PunchHit
{
    public readonly int PunchId;
    public readonly double HitSeconds;
    public readonly double SlamSeconds;
    public readonly double Speed;
    public readonly double AimDot;

    public PunchHit(int punchId, double hitSeconds, double slamSeconds, double speed, double aimDot)
    {
        PunchId = punchId;
        HitSeconds = hitSeconds;
        SlamSeconds = slamSeconds;
        Speed = speed;
        AimDot = aimDot;
    }
}

/// <summary>
/// Holds the speed and aim of a punch, along with whether SlammedFirst is set.
/// </summary>
public readonly struct PunchRecord
{
    public readonly double Speed;
    public readonly double AimDot;
    public readonly bool SlammedFirst;

    public PunchRecord(double speed, double aimDot, bool slammedFirst)
    {
        Speed = speed;
        AimDot = aimDot;
        SlammedFirst = slammedFirst;
    }
}
