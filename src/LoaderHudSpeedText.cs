/*
 * Speed text math and a HUD element that shows the body's speed each frame, plus an aim-alignment
 * line while in a charged-fist state. Read first measures velocity with LoaderHudMotion, storing
 * it in lastVelocity. It then lets SpeedProvider and AimDotProvider override the measured values
 * and computes the aim dot from that same velocity. Both values are quantized to the displayed
 * digits, so the text is rebuilt only when what would be shown changes. The font scale comes from
 * the unquantized speed.
 */
using System;
using System.Globalization;
using EntityStates;
using EntityStates.Loader;
using UnityEngine;

namespace RoR2LatencyMod
{
    // 速度文本的纯数学（不触碰 Unity 类型）：字号比例、逐帧位移速度、文本格式化。
    // 字号上限为基础字号 ×1.6（`1×–1.6×`）。
    public static class LoaderHudSpeedTextMath
    {
        /// <summary>
        /// Read passes base size × 1.6 as the max size, so the scale stays in the 1×–1.6× range the
        /// math is given.
        /// </summary>
        public const double MaxFontScale = 1.6;

        // 速度文本字号相对基础值的比例；方向点积行共享这一比例。
        public static double FontScale(double speedMetersPerSecond, double baseFontSize, double maxFontSize)
        {
            // 非法输入按未缩放处理。
            if (!(baseFontSize > 0d) || double.IsNaN(baseFontSize) || double.IsInfinity(baseFontSize)) return 1d;
            // A max below the base is raised to the base; with base 20 and max 10, effectiveMax is
            // 20.
            double effectiveMax = maxFontSize > baseFontSize ? maxFontSize : baseFontSize;
            // Divides back by the base to give a ratio: if SpeedFontSize returned 26 for base 20,
            // the scale would be 1.3.
            return LoaderHudMath.SpeedFontSize(speedMetersPerSecond, baseFontSize, effectiveMax) / baseFontSize;
        }

        // 逐帧位移换算速度（m/s）：距离 / 帧间隔。非法输入返回 0。
        public static double PositionDeltaSpeed(double distanceMeters, double frameDeltaSeconds)
        {
            // Non-finite or non-positive inputs give 0; for example, 0.5 m over 0.02 s gives 25
            // m/s.
            if (double.IsNaN(distanceMeters) || double.IsInfinity(distanceMeters) || distanceMeters <= 0d
                || double.IsNaN(frameDeltaSeconds) || double.IsInfinity(frameDeltaSeconds) || frameDeltaSeconds <= 0d)
            {
                return 0d;
            }
            return distanceMeters / frameDeltaSeconds;
        }

        // 显示格式：一位小数固定、不缩写；NaN / 无穷 / 负值夹为 0。
        public static string FormatSpeed(double speedMetersPerSecond)
        {
            double value = double.IsNaN(speedMetersPerSecond) || double.IsInfinity(speedMetersPerSecond)
                || speedMetersPerSecond < 0d ? 0d : speedMetersPerSecond;
            // Invariant culture keeps the decimal point a dot in every locale: 12.34 becomes "12.3
            // m/s".
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " m/s";
        }

        // 方向点积显示：两位小数；NaN 为 0，其余夹到 [−1, 1]。
        public static string FormatAimDot(double aimDot)
        {
            // For example, 1.7 formats as "1.00" and -0.456 as "-0.46".
            double value = double.IsNaN(aimDot) ? 0d : aimDot > 1d ? 1d : aimDot < -1d ? -1d : aimDot;
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    // 速度文本 HUD 元素：实时显示生存者速度；处于蓄力拳相关状态（BaseChargeFist / BaseSwingChargedFist）时
    // 追加一行速度与 aim 方向的点积。
    public sealed class LoaderHudSpeedText : LoaderHudElement
    {
        // 速度来源：外部注入优先；否则按位移测量。返回 null 或 NaN 时使用测量值。
        public static Func<LoaderHudContext, double?> SpeedProvider;

        // 方向点积来源：外部注入优先（同时绕过状态门）；否则在状态内按本帧速度与 aim 方向计算，状态外为 0；
        // 结果夹到 [−1, 1]。
        public static Func<LoaderHudContext, double?> AimDotProvider;

        /// <summary>
        /// The body that stateMachines and motion were gathered for; a different body resets every
        /// cache in EnsureBody.
        /// </summary>
        RoR2.CharacterBody cachedBody;
        RoR2.EntityStateMachine[] stateMachines;
        /// <summary>
        /// Sample state that TryGetVelocity updates by ref; it is cleared on a body change and when
        /// the element is hidden.
        /// </summary>
        LoaderHudMotionSample motion;

        // 本帧测得的速度，供方向点积复用，保证速度与点积基于同一采样。
        Vector3 lastVelocity;

        // 状态行/值缓存：值文本只在量化速度/点积/状态变化时重建，离开状态时不遗留点积行。
        bool cachedAimVisible;
        string cachedSpeedText;
        string cachedAimText;          // 仅点积行文本；组合值见 cachedValue
        string cachedValue;
        /// <summary>
        /// int.MinValue never equals a real key, so the first Read after a reset always rebuilds
        /// the text.
        /// </summary>
        int cachedSpeedKey = int.MinValue;
        int cachedAimKey = int.MinValue;

        protected override LoaderHudReadout Read(in LoaderHudContext context)
        {
            RoR2.CharacterBody body = context.Body;
            if (body == null) return LoaderHudReadout.None;
            EnsureBody(body);

            // Measurement runs even when SpeedProvider overrides it, because MeasureSpeed also
            // sets lastVelocity for MeasureAimDot and advances the motion sample.
            double speed = SanitizeSpeed(MeasureSpeed(body, context.DeltaSeconds));
            double? speedOverride = SpeedProvider != null ? SpeedProvider(context) : null;
            // A NaN override falls back to the measured speed, and an infinite one is capped to
            // 1e6 by SanitizeSpeed.
            if (speedOverride.HasValue && !double.IsNaN(speedOverride.Value)) speed = SanitizeSpeed(speedOverride.Value);

            double aimDot;
            bool stateVisible;
            double? aimOverride = AimDotProvider != null ? AimDotProvider(context) : null;
            if (aimOverride.HasValue)
            {
                // 显式注入优先：绕过状态门与采样。
                stateVisible = true;
                // The injected value is not clamped here; ClampAimDot bounds it when the key is
                // built.
                aimDot = aimOverride.Value;
            }
            else
            {
                stateVisible = IsChargedFistState();
                // Must follow MeasureSpeed, which set lastVelocity for this frame.
                aimDot = stateVisible ? MeasureAimDot(body) : 0d;
            }

            // 量化键：值组合与行结构只在量化键变化时重建。
            int speedKey = (int)System.Math.Round(speed * 10d, MidpointRounding.AwayFromZero);
            // Keys are the displayed digits: speed 12.34 gives key 123 and text "12.3 m/s", and
            // aim dot 0.876 gives key 88 and "0.88"; speed is capped at 1e6, so ×10 still fits an
            // int.
            int aimKey = (int)System.Math.Round(ClampAimDot(aimDot) * 100d, MidpointRounding.AwayFromZero);
            bool textDirty = false;
            if (speedKey != cachedSpeedKey)
            {
                cachedSpeedKey = speedKey;
                cachedSpeedText = LoaderHudSpeedTextMath.FormatSpeed(speedKey / 10d);
                textDirty = true;
            }
            if (stateVisible)
            {
                // The aim line is rebuilt when it has just become visible or when its key changed.
                if (!cachedAimVisible || aimKey != cachedAimKey)
                {
                    cachedAimKey = aimKey;
                    // 点积行：65% 字号，aim 标签后接两位小数的带符号点积。
                    cachedAimText = "<size=65%>" + LabelTable.Get("hud.label.aim", LabelLanguageProbe.Current) + " "
                        + LoaderHudSpeedTextMath.FormatAimDot(aimKey / 100d) + "</size>";
                    textDirty = true;
                }
            }
            else if (cachedAimVisible)
            {
                // Leaving the state forces a rebuild so the aim line is dropped.
                textDirty = true;
            }
            cachedAimVisible = stateVisible;
            // cachedValue is null after a body switch, which forces the first build.
            if (textDirty || cachedValue == null)
            {
                // 组合值（速度 + 点积）。
                cachedValue = stateVisible ? cachedSpeedText + "\n" + cachedAimText : cachedSpeedText;
            }

            float baseSize = Config.FontSize.Value;
            // 速度文本比例化字号（1× – 1.6×）：速度与方向点积文本共享同一比例。
            double fontScale = LoaderHudSpeedTextMath.FontScale(speed, baseSize, baseSize * LoaderHudSpeedTextMath.MaxFontScale);
            // The font scale uses the unquantized speed, so size changes smoothly while the digits
            // step.
            return new LoaderHudReadout(LabelTable.Get("hud.label.speed", LabelLanguageProbe.Current), cachedValue, default, false, (float)fontScale);
        }

        void EnsureBody(RoR2.CharacterBody body)
        {
            if (ReferenceEquals(body, cachedBody)) return;
            cachedBody = body;
            // Looked up once per body; IsChargedFistState scans this array every frame.
            stateMachines = body.GetComponents<RoR2.EntityStateMachine>();
            motion = default;
            // 身体切换：下一帧无条件重建值文本。
            cachedSpeedKey = int.MinValue;
            cachedAimKey = int.MinValue;
            cachedAimVisible = false;
            cachedSpeedText = null;
            cachedAimText = null;
            cachedValue = null;
        }

        double MeasureSpeed(RoR2.CharacterBody body, float deltaSeconds)
        {
            Vector3 velocity;
            if (!LoaderHudMotion.TryGetVelocity(body, ref motion, deltaSeconds, out velocity))
            {
                // A failed sample zeros lastVelocity, so the aim dot for this frame is computed
                // from a zero vector.
                lastVelocity = Vector3.zero;
                return 0d;
            }
            // 速度文本与方向点积共用同一速度。
            lastVelocity = velocity;
            return velocity.magnitude;
        }

        protected override void OnHidden()
        {
            // Clears the motion sample so measurement restarts from its default state after the
            // element has been hidden.
            motion = default;
        }

        // 任一状态机处于蓄力拳或蓄力拳挥出状态时为真。
        bool IsChargedFistState()
        {
            if (stateMachines == null) return false;
            for (int i = 0; i < stateMachines.Length; i++)
            {
                RoR2.EntityStateMachine machine = stateMachines[i];
                if (machine == null) continue;
                EntityState state = machine.state;
                // A single matching state machine is enough; null entries are skipped.
                if (state is BaseChargeFist || state is BaseSwingChargedFist) return true;
            }
            return false;
        }

        // 本帧速度与 aim 方向的点积；没有 inputBank 时回退 forward。
        double MeasureAimDot(RoR2.CharacterBody body)
        {
            // Without an inputBank, the body's forward direction is used.
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            // 使用 MeasureSpeed 得到的本帧速度，不重算第二份速度。
            return LoaderHudMath.DirectionDot(new Vec3(lastVelocity.x, lastVelocity.y, lastVelocity.z),
                new Vec3(aim.x, aim.y, aim.z));
        }

        static double ClampAimDot(double dot)
        {
            if (double.IsNaN(dot)) return 0d;
            if (dot > 1d) return 1d;
            if (dot < -1d) return -1d;
            return dot;
        }

        // 速度显示值：NaN / 负值夹 0，上限 1e6。
        static double SanitizeSpeed(double speed)
        {
            // Bounds the speed to [0, 1e6], so an infinite value becomes 1e6.
            if (double.IsNaN(speed) || speed < 0d) return 0d;
            if (double.IsPositiveInfinity(speed) || speed > 1e6) return 1e6;
            return speed;
        }
    }
}
