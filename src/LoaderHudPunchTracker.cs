using System;
using System.Collections.Generic;

namespace RoR2LatencyMod
{
    // 拳速记录的纯数学：条数夹取与单行格式。
    public static class LoaderHudPunchRecordMath
    {
        // The range of the HUD_PunchRecord_Count setting.
        public const int MinRecordCount = 1;
        public const int MaxRecordCount = 10;

        public static int ClampRecordCount(int count)
        {
            return Math.Min(Math.Max(count, MinRecordCount), MaxRecordCount);
        }

        // For example, speed 23.46 and dot 0.876 give "23.5 m/s  0.88"; a slam before the hit adds " *".
        public static string FormatRecordLine(PunchRecord record)
        {
            return LoaderHudSpeedTextMath.FormatSpeed(record.Speed) + "  " + LoaderHudSpeedTextMath.FormatAimDot(record.AimDot)
                + (record.SlammedFirst ? " *" : string.Empty);
        }
    }

    // 蓄力拳命中跟踪器：每个身体记录当前一拳的速度与 aim 对齐度，只记录该拳的第一次命中。
    public sealed class LoaderHudPunchTracker
    {
        sealed class BodyTrack
        {
            public readonly List<PunchHit> Hits = new List<PunchHit>();
            public bool PunchActive;
            public int PunchId;
            public double Speed;
            public double AimDot;
            public bool HitRecorded;
            public double SlamSeconds = double.NaN;
        }

        readonly Dictionary<int, BodyTrack> bodies = new Dictionary<int, BodyTrack>();
        int nextPunchId;

        // Changes with every recorded hit and with Clear.
        public int Version { get; private set; }

        public void BeginPunch(int bodyId, double speed, double aimDot)
        {
            BodyTrack track = TrackFor(bodyId);
            track.PunchActive = true;
            track.PunchId = ++nextPunchId;
            track.Speed = speed;
            track.AimDot = aimDot;
            track.HitRecorded = false;
            track.SlamSeconds = double.NaN;
        }

        // Only a slam that hit during a punch counts; the first one is kept.
        public void ObserveSlam(int bodyId, double nowSeconds, bool hit)
        {
            if (!hit || !bodies.TryGetValue(bodyId, out BodyTrack track) || !track.PunchActive || !double.IsNaN(track.SlamSeconds))
            {
                return;
            }

            track.SlamSeconds = nowSeconds;
        }

        // Records the current punch's first hit; later hits of the same punch are ignored.
        public bool TryRecordHit(int bodyId, double nowSeconds)
        {
            if (!bodies.TryGetValue(bodyId, out BodyTrack track) || !track.PunchActive || track.HitRecorded)
            {
                return false;
            }

            track.HitRecorded = true;
            track.Hits.Add(new PunchHit(track.PunchId, nowSeconds, track.SlamSeconds, track.Speed, track.AimDot));
            // No more hits are kept than the largest record count can show.
            if (track.Hits.Count > LoaderHudPunchRecordMath.MaxRecordCount)
            {
                track.Hits.RemoveAt(0);
            }

            Version++;
            return true;
        }

        public PunchRecord[] Snapshot(int bodyId, int count)
        {
            return bodies.TryGetValue(bodyId, out BodyTrack track)
                ? LoaderHudMath.BuildPunchRecords(track.Hits, count)
                : [];
        }

        public void Clear()
        {
            bodies.Clear();
            Version++;
        }

        BodyTrack TrackFor(int bodyId)
        {
            if (!bodies.TryGetValue(bodyId, out BodyTrack track))
            {
                track = new BodyTrack();
                bodies.Add(bodyId, track);
            }

            return track;
        }
    }
}
