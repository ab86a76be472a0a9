/*
 * Client-side plugin code that tunes skill timing and HUD readouts against measured network delay.
 * Plugin.Awake drives startup: it logs whether the plugin shows up in the network mod list, binds
 * every setting through PatchConfig, builds the two latency estimators and the skill patches,
 * installs the patches, and then registers the options menu and HUD. PatchConfig.Bind must run
 * before Toggle or Read is called, because those closures capture the entry objects that Bind
 * creates. MeasuredRttEstimator pairs each queued entry time with the next arrival time in order
 * and keeps a median over recent pairs. LoaderHudMotion works out a per-body velocity for the HUD
 * from a sample that the caller keeps between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod;

/// <summary>
/// Stateless helper: all per-body memory lives in the sample the caller passes by ref, so each
/// tracked body needs its own sample, kept across frames.
/// </summary>
internal static class LoaderHudMotion
{
    /// <summary>
    /// An unchanged position keeps reporting the last velocity for this long. At a steady 60 fps,
    /// the change timer passes 0.1 s on about the seventh unchanged frame, and only then is the
    /// velocity zeroed.
    /// </summary>
    private const float HoldSeconds = 0.1f;

    /// <summary>
    /// Returns false with a zero velocity for a null body and on the first remote reading.
    /// Otherwise the out value is set and the result reports only whether all three components are
    /// finite.
    /// </summary>
    public static bool TryGetVelocity(CharacterBody body, ref LoaderHudMotionSample sample, float deltaSeconds, out Vector3 velocity)
    {
        velocity = Vector3.zero;
        if (body == null)
        {
            return false;
        }

        // A sample carried over from another body is replaced whole. The motor lookup then runs
        // once per body rather than every frame.
        if (sample.Body != body)
        {
            sample = new LoaderHudMotionSample { Body = body, Motor = body.GetComponent<IPhysMotor>() };
        }

        // A locally controlled body reads the motor's own velocity. Clearing HasPreviousPosition
        // means that if authority is later lost, the position path starts from a fresh baseline
        // instead of diffing against a stale position.
        if (body.hasAuthority && sample.Motor != null)
        {
            sample.HasPreviousPosition = false;
            sample.Velocity = sample.Motor.velocity;
            velocity = sample.Velocity;
            return IsFinite(velocity);
        }

        var position = body.transform.position;
        // The first remote reading only records a baseline, since one position gives no
        // displacement, so no velocity is reported yet.
        if (!sample.HasPreviousPosition)
        {
            sample.PreviousPosition = position;
            sample.HasPreviousPosition = true;
            sample.ElapsedSinceSample = 0f;
            sample.ElapsedSinceChange = 0f;
            sample.Velocity = Vector3.zero;
            return false;
        }

        // A zero or negative frame delta adds nothing, so the timers never run backwards.
        if (deltaSeconds > 0f)
        {
            sample.ElapsedSinceSample += deltaSeconds;
            sample.ElapsedSinceChange += deltaSeconds;
        }
        if (position == sample.PreviousPosition)
        {
            // The transform's position only changes once per network snapshot, so an unchanged reading
            // is a stale witness rather than proof that the body is stopped: sustained uncorrected
            // motion would otherwise blink between speed and zero every frame. Hold the last movement
            // sample through the normal snapshot gap, then clear after the remote body has been still.
            if (sample.ElapsedSinceChange > HoldSeconds)
            {
                // Restarting the sample timer here keeps the still period out of the next
                // displacement's time span, so the first movement afterwards is not averaged over
                // the idle time.
                sample.Velocity = Vector3.zero;
                sample.ElapsedSinceSample = 0f;
            }
            velocity = sample.Velocity;
            return IsFinite(velocity);
        }

        var displacement = position - sample.PreviousPosition;
        sample.PreviousPosition = position;
        // Speed comes from the distance moved and all the time accumulated since the last change,
        // not just this frame's delta, because the position may have been frozen for several
        // frames between snapshots.
        var speed = LoaderHudSpeedTextMath.PositionDeltaSpeed(displacement.magnitude, sample.ElapsedSinceSample);
        // The displacement keeps its direction and is rescaled to the computed speed. Example: if
        // the helper returns 10 for a 0.5 m displacement, the vector is multiplied by 20 and ends
        // with length 10. A non-positive speed or zero-length displacement gives zero.
        sample.Velocity = speed > 0d && displacement.sqrMagnitude > 0f
            ? displacement * (float)(speed / displacement.magnitude)
            : Vector3.zero;
        // Both timers restart at a real change, so the hold window and the next speed interval are
        // measured from this reading.
        sample.ElapsedSinceSample = 0f;
        sample.ElapsedSinceChange = 0f;
        velocity = sample.Velocity;
        return IsFinite(velocity);
    }

    /// <summary>
    /// True only if no component is NaN or infinite. Callers still receive the vector when this
    /// returns false.
    /// </summary>
    private static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
            !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    }
}

/// <summary>
/// Round-trip estimator. ObserveEnter queues a time, and each TryConsumeArrival pairs with the
/// oldest queued time, first in first out. Accepted differences go into a rolling window of the
/// latest five, and TryGetMedian reports their median. Reset empties both lists.
/// </summary>
public sealed class MeasuredRttEstimator
{
    /// <summary>
    /// Accepted samples lie between 0.05 s and 8 s inclusive. 8 s is also how long an unmatched
    /// entry stays queued.
    /// </summary>
    public const double MinSampleSeconds = 0.05d;
    public const double MaxSampleSeconds = 8.0d;
    public const int SampleWindow = 5;
    /// <summary>
    /// Cap on unmatched entries, so a run of entries with no arrivals cannot grow the queue without
    /// bound.
    /// </summary>
    public const int MaxPending = 8;

    /// <summary>
    /// Kept in insertion order, so index 0 is always the oldest entry and the next one to be
    /// matched.
    /// </summary>
    private readonly List<double> pendingEnterSeconds = new List<double>();
    private readonly List<double> samples = new List<double>();
    public int SampleCount => samples.Count;
    public int PendingCount => pendingEnterSeconds.Count;

    public void ObserveEnter(double nowSeconds)
    {
        if (!IsFinite(nowSeconds))
        {
            return;
        }

        // Pruning before adding drops stale entries, and any entries later than the current time
        // if the clock has gone back.
        PrunePending(nowSeconds);
        pendingEnterSeconds.Add(nowSeconds);
        while (pendingEnterSeconds.Count > MaxPending)
        {
            // When a ninth entry is queued, the oldest is discarded, so it can never be matched.
            pendingEnterSeconds.RemoveAt(0);
        }
    }

    public bool TryConsumeArrival(double nowSeconds, out double sampleSeconds)
    {
        sampleSeconds = 0;
        if (!IsFinite(nowSeconds))
        {
            return false;
        }

        PrunePending(nowSeconds);
        if (pendingEnterSeconds.Count == 0)
        {
            return false;
        }

        // The oldest entry is consumed even if the resulting sample is rejected. Example: entry at
        // 10.00 with arrival at 10.12 gives an accepted 0.12 s sample, but an arrival at 10.03
        // gives 0.03 s, which is refused while the entry is still removed.
        var enteredSeconds = pendingEnterSeconds[0];
        pendingEnterSeconds.RemoveAt(0);
        var sample = nowSeconds - enteredSeconds;
        if (sample < MinSampleSeconds || sample > MaxSampleSeconds)
        {
            return false;
        }

        samples.Add(sample);
        if (samples.Count > SampleWindow)
        {
            // Only the five most recent accepted samples count; the oldest is evicted first.
            samples.RemoveAt(0);
        }

        sampleSeconds = sample;
        return true;
    }

    public bool TryGetMedian(out double medianSeconds)
    {
        var count = samples.Count;
        if (count == 0)
        {
            medianSeconds = 0;
            return false;
        }

        // Sorting a copy leaves samples in arrival order, which the window eviction relies on.
        // Example: samples 0.12, 0.30, 0.10 and 0.15 sort to 0.10, 0.12, 0.15 and 0.30, and the
        // even count averages the middle pair to 0.135. With five samples, index 2 is taken.
        var sorted = samples.ToArray();
        Array.Sort(sorted);
        medianSeconds = (count & 1) == 1
            ? sorted[count / 2]
            : 0.5 * (sorted[(count / 2) - 1] + sorted[count / 2]);
        return true;
    }

    public void Reset()
    {
        pendingEnterSeconds.Clear();
        samples.Clear();
    }

    private void PrunePending(double nowSeconds)
    {
        // Removes entries later than now, which can follow a clock reset, and entries older than
        // the maximum sample length, which could no longer give an accepted sample.
        pendingEnterSeconds.RemoveAll(entered => nowSeconds < entered || nowSeconds - entered > MaxSampleSeconds);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// Startup diagnostic only. It logs the mod list and hash, then reports an error if any row's first
/// semicolon-separated field equals this plugin's GUID, ignoring case. It changes nothing.
/// </summary>
internal static class NetworkListAssertion
{
    internal static void Run(ManualLogSource log)
    {
        var list = NetworkModCompatibilityHelper.networkModList;
        var hash = NetworkModCompatibilityHelper.networkModHash;
        log.LogInfo("Network mod list: " + (list == null ? "<null>" : ("[" + string.Join(", ", list) + "]")));
        log.LogInfo("Network mod hash: " + (hash ?? "<null>"));
        if (list == null)
        {
            log.LogError("ASSERTION FAILED: com.brirovel.ror2latency could not be checked because the network mod list is null.");
            return;
        }

        // Rows are split on ';' and only the leading field is compared, so extra fields after the
        // GUID in a row do not affect the match.
        var row = list.FirstOrDefault(item =>
            string.Equals(item.Split(';')[0], Plugin.PluginGuid, StringComparison.OrdinalIgnoreCase));
        if (row != null)
        {
            log.LogError($"ASSERTION FAILED: com.brirovel.ror2latency is in the network mod list as \"{row}\". "
                + "A client-only mod must not require sync; check [NetworkCompatibility(CompatibilityLevel.NoNeedForSync)] "
                + "and the hard R2API dependency.");
        }
        else
        {
            log.LogInfo("OK: com.brirovel.ror2latency is not in the network mod list.");
        }
    }
}

/// <summary>
/// One HUD element's settings. The constants are the bounds that BindHud hands to
/// AcceptableValueRange for the anchor, offset, scale and font-size entries.
/// </summary>
public sealed class LoaderHudConfig
{
    public const float AnchorMin = 0f;
    public const float AnchorMax = 1f;
    public const float OffsetMin = -0.5f;
    public const float OffsetMax = 0.5f;
    public const float ScaleMin = 0.5f;
    public const float ScaleMax = 3f;
    public const float FontSizeMin = 8f;
    public const float FontSizeMax = 48f;

    /// <summary>
    /// Only PatchConfig.BindHud builds these, and it fills the entry properties right after
    /// construction.
    /// </summary>
    internal LoaderHudConfig(string key, string displayNameKey)
    {
        Key = key;
        DisplayNameKey = displayNameKey;
    }

    public string Key { get; }
    public string DisplayNameKey { get; }

    // The element's locale name is the RiskOfOptions section name, which is built once
    // during this mod's load and never rebuilt, so a mid-session access reads the startup
    // language for the whole process lifetime.
    public string DisplayName => LabelTable.Get(DisplayNameKey, LabelLanguageProbe.Startup);

    public ConfigEntry<bool> Enabled { get; internal set; }
    public ConfigEntry<float> AnchorX { get; internal set; }
    public ConfigEntry<float> AnchorY { get; internal set; }
    public ConfigEntry<float> OffsetX { get; internal set; }
    public ConfigEntry<float> OffsetY { get; internal set; }
    public ConfigEntry<float> Scale { get; internal set; }
    public ConfigEntry<Color> TextColor { get; internal set; }
    public ConfigEntry<float> Opacity { get; internal set; }
    public ConfigEntry<float> FontSize { get; internal set; }
    public ConfigEntry<float> BackgroundOpacity { get; internal set; }
}

public static class PatchConfig
{
    public static ConfigEntry<bool> LoaderHookPrediction { get; private set; }
    public static ConfigEntry<bool> LoaderFlyTimeout { get; private set; }
    public static ConfigEntry<bool> LoaderRulerEquivalent { get; private set; }
    public static ConfigEntry<bool> LoaderCrosshair { get; private set; }
    public static ConfigEntry<bool> LoaderAimLead { get; private set; }
    public static ConfigEntry<bool> EnforcerFeedback { get; private set; }
    public static ConfigEntry<bool> EnforcerStartLead { get; private set; }
    public static ConfigEntry<bool> EnforcerExitSmoothing { get; private set; }
    public static ConfigEntry<bool> EnforcerGhostDash { get; private set; }
    public static ConfigEntry<bool> EnforcerLocalEnd { get; private set; }
    public static LoaderHudConfig HudGrappleDuration { get; private set; }
    public static LoaderHudConfig HudGrappleLength { get; private set; }
    public static LoaderHudConfig HudSpeedText { get; private set; }
    public static LoaderHudConfig HudPunchRecord { get; private set; }
    public static LoaderHudConfig HudVelocityIcon { get; private set; }
    public static LoaderHudConfig HudGrappleEnergy { get; private set; }
    /// <summary>
    /// Empty until Bind runs, then holds the six HUD configs in a fixed order.
    /// </summary>
    public static IReadOnlyList<LoaderHudConfig> LoaderHuds { get; private set; } = [];
    public static ConfigEntry<float> AimLeadStrength { get; private set; }
    public static ConfigEntry<float> AimLeadMaxSeconds { get; private set; }
    public static ConfigEntry<float> FlyTimeoutMargin { get; private set; }
    public static ConfigEntry<float> FlyTimeoutExtraMaxSeconds { get; private set; }
    public static ConfigEntry<float> LoaderHookFallbackMaxSeconds { get; private set; }
    public static ConfigEntry<float> LoaderReturnSpeedMultiplier { get; private set; }
    public static ConfigEntry<float> FeedbackFallbackTimeout { get; private set; }
    public static ConfigEntry<float> FeedbackFallbackMaxSeconds { get; private set; }
    public static ConfigEntry<float> InitialLatencyCapSeconds { get; private set; }
    public static ConfigEntry<float> StartLeadCapSeconds { get; private set; }
    public static ConfigEntry<float> StartLeadMaxMeters { get; private set; }
    public static ConfigEntry<float> EnforcerDashLengthMultiplier { get; private set; }
    public static ConfigEntry<float> ExitSmoothSeconds { get; private set; }

    public static void Bind(ConfigFile config)
    {
        // One read per bind pass; every description uses the same startup language.
        var language = LabelLanguageProbe.Startup;
        // Every entry goes into one of three sections: "Loader", "Enforcer" or "Loader HUD". Each
        // description text is looked up by a key built from the setting name.
        LoaderHookPrediction = config.Bind("Loader", "LoaderHookPrediction", true, LabelTable.Get("patch.LoaderHookPrediction.desc", language));
        LoaderFlyTimeout = config.Bind("Loader", "LoaderFlyTimeout", true, LabelTable.Get("patch.LoaderFlyTimeout.desc", language));
        LoaderRulerEquivalent = config.Bind("Loader", "LoaderRulerEquivalent", true, LabelTable.Get("patch.LoaderRulerEquivalent.desc", language));
        LoaderCrosshair = config.Bind("Loader", "LoaderCrosshair", true, LabelTable.Get("patch.LoaderCrosshair.desc", language));
        LoaderAimLead = config.Bind("Loader", "LoaderAimLead", true, LabelTable.Get("patch.LoaderAimLead.desc", language));
        // Values outside the AcceptableValueRange are limited to its bounds by the config library.
        AimLeadStrength = config.Bind("Loader", "AimLeadStrength", 1.0f, new ConfigDescription(LabelTable.Get("patch.AimLeadStrength.desc", language), new AcceptableValueRange<float>(0f, 3f)));
        AimLeadMaxSeconds = config.Bind("Loader", "AimLeadMaxSeconds", 0.15f, new ConfigDescription(LabelTable.Get("patch.AimLeadMaxSeconds.desc", language), new AcceptableValueRange<float>(0f, 0.5f)));
        FlyTimeoutMargin = config.Bind("Loader", "FlyTimeoutMargin", 0.1f, new ConfigDescription(LabelTable.Get("patch.FlyTimeoutMargin.desc", language), new AcceptableValueRange<float>(0f, 4f)));
        FlyTimeoutExtraMaxSeconds = config.Bind("Loader", "FlyTimeoutExtraMaxSeconds", 0.15f, new ConfigDescription(LabelTable.Get("patch.FlyTimeoutExtraMaxSeconds.desc", language), new AcceptableValueRange<float>(0f, 4f)));
        LoaderHookFallbackMaxSeconds = config.Bind("Loader", "LoaderHookFallbackMaxSeconds", 3f, new ConfigDescription(LabelTable.Get("patch.LoaderHookFallbackMaxSeconds.desc", language), new AcceptableValueRange<float>(0.5f, 10f)));
        LoaderReturnSpeedMultiplier = config.Bind("Loader", "LoaderReturnSpeedMultiplier", 1f, new ConfigDescription(LabelTable.Get("patch.LoaderReturnSpeedMultiplier.desc", language), new AcceptableValueRange<float>(1f, 10f)));

        EnforcerFeedback = config.Bind("Enforcer", "EnforcerFeedback", true, LabelTable.Get("patch.EnforcerFeedback.desc", language));
        FeedbackFallbackTimeout = config.Bind("Enforcer", "FeedbackFallbackTimeout", 0f, new ConfigDescription(LabelTable.Get("patch.FeedbackFallbackTimeout.desc", language), new AcceptableValueRange<float>(0f, 10f)));
        FeedbackFallbackMaxSeconds = config.Bind("Enforcer", "FeedbackFallbackMaxSeconds", 3f, new ConfigDescription(LabelTable.Get("patch.FeedbackFallbackMaxSeconds.desc", language), new AcceptableValueRange<float>(0.5f, 10f)));
        InitialLatencyCapSeconds = config.Bind("Enforcer", "InitialLatencyCapSeconds", 0.5f, new ConfigDescription(LabelTable.Get("patch.InitialLatencyCapSeconds.desc", language), new AcceptableValueRange<float>(0.05f, 2f)));
        EnforcerStartLead = config.Bind("Enforcer", "EnforcerStartLead", true, LabelTable.Get("patch.EnforcerStartLead.desc", language));
        StartLeadCapSeconds = config.Bind("Enforcer", "StartLeadCapSeconds", 0.25f, new ConfigDescription(LabelTable.Get("patch.StartLeadCapSeconds.desc", language), new AcceptableValueRange<float>(0f, 1f)));
        StartLeadMaxMeters = config.Bind("Enforcer", "StartLeadMaxMeters", 0f, new ConfigDescription(LabelTable.Get("patch.StartLeadMaxMeters.desc", language), new AcceptableValueRange<float>(0f, 20f)));
        EnforcerDashLengthMultiplier = config.Bind("Enforcer", "EnforcerDashLengthMultiplier", 1f, new ConfigDescription(LabelTable.Get("patch.EnforcerDashLengthMultiplier.desc", language), new AcceptableValueRange<float>(1f, 10f)));
        EnforcerExitSmoothing = config.Bind("Enforcer", "EnforcerExitSmoothing", true, LabelTable.Get("patch.EnforcerExitSmoothing.desc", language));
        EnforcerGhostDash = config.Bind("Enforcer", "EnforcerGhostDash", true, LabelTable.Get("patch.EnforcerGhostDash.desc", language));
        EnforcerLocalEnd = config.Bind("Enforcer", "EnforcerLocalEnd", true, LabelTable.Get("patch.EnforcerLocalEnd.desc", language));
        ExitSmoothSeconds = config.Bind("Enforcer", "ExitSmoothSeconds", 0.15f, new ConfigDescription(LabelTable.Get("patch.ExitSmoothSeconds.desc", language), new AcceptableValueRange<float>(0.1f, 0.2f)));
        // Every element defaults to a centre anchor at (0.5, 0.5) with its own offset and font
        // size. All start disabled, because BindHud binds Enabled with a false default.
        HudGrappleDuration = BindHud(config, "GrappleDuration", "hud.name.grappleDuration", 0.5f, 0.5f, 0.055f, 0.1f, 22f);
        HudGrappleLength = BindHud(config, "GrappleLength", "hud.name.grappleLength", 0.5f, 0.5f, 0.055f, 0.065f, 18f);
        HudSpeedText = BindHud(config, "SpeedText", "hud.name.speedText", 0.5f, 0.5f, 0.11f, -0.06f, 20f);
        HudPunchRecord = BindHud(config, "PunchRecord", "hud.name.punchRecord", 0.5f, 0.5f, -0.22f, 0.12f, 18f);
        HudVelocityIcon = BindHud(config, "VelocityIcon", "hud.name.velocityIcon", 0.5f, 0.5f, -0.09f, -0.08f, 24f);
        HudGrappleEnergy = BindHud(config, "GrappleEnergy", "hud.name.grappleEnergy", 0.5f, 0.5f, 0.12f, 0.02f, 16f);
        LoaderHuds = [
            HudGrappleDuration,
            HudGrappleLength,
            HudSpeedText,
            HudPunchRecord,
            HudVelocityIcon,
            HudGrappleEnergy,
        ];
    }

    // Key is HUD_<key>_<Setting>.
    private static LoaderHudConfig BindHud(
        ConfigFile config,
        string key,
        string displayNameKey,
        float anchorX,
        float anchorY,
        float offsetX,
        float offsetY,
        float fontSize)
    {
        // Example: key "SpeedText" gives entries such as "HUD_SpeedText_Enabled". The colour
        // entry's suffix is "Color", not the property name TextColor.
        var prefix = "HUD_" + key + "_";
        var language = LabelLanguageProbe.Startup;
        // The name is resolved once in the startup language and substituted into every
        // description. The anchor, offset and font-size descriptions also receive their default
        // value.
        var displayName = LabelTable.Get(displayNameKey, language);
        var hud = new LoaderHudConfig(key, displayNameKey);
        hud.Enabled = config.Bind("Loader HUD", prefix + "Enabled", false, LabelTable.Format("hud.desc.enabled", language, displayName));
        hud.AnchorX = config.Bind("Loader HUD", prefix + "AnchorX", anchorX, new ConfigDescription(LabelTable.Format("hud.desc.anchorX", language, displayName, anchorX), new AcceptableValueRange<float>(LoaderHudConfig.AnchorMin, LoaderHudConfig.AnchorMax)));
        hud.AnchorY = config.Bind("Loader HUD", prefix + "AnchorY", anchorY, new ConfigDescription(LabelTable.Format("hud.desc.anchorY", language, displayName, anchorY), new AcceptableValueRange<float>(LoaderHudConfig.AnchorMin, LoaderHudConfig.AnchorMax)));
        hud.OffsetX = config.Bind("Loader HUD", prefix + "OffsetX", offsetX, new ConfigDescription(LabelTable.Format("hud.desc.offsetX", language, displayName, offsetX), new AcceptableValueRange<float>(LoaderHudConfig.OffsetMin, LoaderHudConfig.OffsetMax)));
        hud.OffsetY = config.Bind("Loader HUD", prefix + "OffsetY", offsetY, new ConfigDescription(LabelTable.Format("hud.desc.offsetY", language, displayName, offsetY), new AcceptableValueRange<float>(LoaderHudConfig.OffsetMin, LoaderHudConfig.OffsetMax)));
        hud.Scale = config.Bind("Loader HUD", prefix + "Scale", 1f, new ConfigDescription(LabelTable.Format("hud.desc.scale", language, displayName), new AcceptableValueRange<float>(LoaderHudConfig.ScaleMin, LoaderHudConfig.ScaleMax)));
        hud.TextColor = config.Bind("Loader HUD", prefix + "Color", new Color(1f, 0.94f, 0.85f, 1f), LabelTable.Format("hud.desc.color", language, displayName));
        hud.Opacity = config.Bind("Loader HUD", prefix + "Opacity", 1f, new ConfigDescription(LabelTable.Format("hud.desc.opacity", language, displayName), new AcceptableValueRange<float>(0f, 1f)));
        hud.FontSize = config.Bind("Loader HUD", prefix + "FontSize", fontSize, new ConfigDescription(LabelTable.Format("hud.desc.fontSize", language, displayName, fontSize), new AcceptableValueRange<float>(LoaderHudConfig.FontSizeMin, LoaderHudConfig.FontSizeMax)));
        hud.BackgroundOpacity = config.Bind("Loader HUD", prefix + "BackgroundOpacity", 0.25f, new ConfigDescription(LabelTable.Format("hud.desc.backgroundOpacity", language, displayName), new AcceptableValueRange<float>(0f, 1f)));
        return hud;
    }

    /// <summary>
    /// Both return closures that read entry.Value on each call, so patches see changes made while
    /// the game runs. The entry is captured when the closure is made, so these must be called after
    /// Bind.
    /// </summary>
    public static Func<bool> Toggle(ConfigEntry<bool> entry) => () => entry.Value;
    public static Func<T> Read<T>(ConfigEntry<T> entry) => () => entry.Value;
}

/// <summary>
/// R2API is a hard dependency and the options mod is optional. NoNeedForSync marks the plugin as
/// not needing sync, which is the condition NetworkListAssertion checks at startup.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.NoNeedForSync, VersionStrictness.DifferentModVersionsAreOk)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the value NetworkListAssertion searches for in the network mod list.
    /// </summary>
    public const string PluginGuid = "com.brirovel.ror2latency";
    public const string PluginName = "RoR2 Latency Mod";
    public const string PluginVersion = "0.1.0";

    // Feature patches read their locally measured delay estimate from here.
    public static LatencyEstimator Latency { get; private set; }

    /// <summary>
    /// The order matters: config must be bound before the patch closures are built, and the host
    /// detector must be set before the patches are installed.
    /// </summary>
    private void Awake()
    {
        Logger.LogInfo($"{PluginName} {PluginVersion} ({PluginGuid}) loaded.");
        NetworkListAssertion.Run(Logger);
        // Host-only patches stand down while this process owns an active NetworkServer so a
        // co-located client copy cannot double-apply. Lobby creation is client-side, so the check is dynamic.
        SkillPatch.IsHostDetector = GameLatency.IsNetworkServerActive;
        PatchConfig.Bind(Config);
        Latency = GameLatency.Create();
        // The second argument is evaluated on each call, so the value follows the current setting:
        // twice InitialLatencyCapSeconds, which is 1.0 s at the default of 0.5.
        var enforcerLatency = GameLatency.CreateEnforcer(
            new MeasuredRttEstimator(),
            () => 2.0 * PatchConfig.InitialLatencyCapSeconds.Value);
        // Diagnostic logger built from the info and warning channels, with Time.time as its clock.
        var log = new DiagLog(Logger.LogInfo, Logger.LogWarning, () => Time.time, 1d);
        // Loader patches share Latency and Enforcer patches share enforcerLatency. The dash-length
        // patch takes no toggle, only its multiplier. The feedback and ghost-dash patches read the
        // same fallback timeout and maximum entries.
        SkillPatch[] patches =
        [
            new LoaderHookPredictionPatch(PatchConfig.Toggle(PatchConfig.LoaderHookPrediction), log, Latency, PatchConfig.Read(PatchConfig.FeedbackFallbackMaxSeconds)),
            new LoaderFlyTimeoutPatch(PatchConfig.Toggle(PatchConfig.LoaderFlyTimeout), PatchConfig.Read(PatchConfig.LoaderRulerEquivalent),
                PatchConfig.Read(PatchConfig.FlyTimeoutMargin), PatchConfig.Read(PatchConfig.FlyTimeoutExtraMaxSeconds),
                PatchConfig.Read(PatchConfig.LoaderHookFallbackMaxSeconds), PatchConfig.Read(PatchConfig.LoaderReturnSpeedMultiplier), log, Latency),
            new LoaderCrosshairPatch(PatchConfig.Toggle(PatchConfig.LoaderCrosshair), log),
            new LoaderAimLeadPatch(PatchConfig.Toggle(PatchConfig.LoaderAimLead), PatchConfig.Read(PatchConfig.AimLeadStrength),
                PatchConfig.Read(PatchConfig.AimLeadMaxSeconds), log, Latency),
            new EnforcerFeedbackPatch(PatchConfig.Toggle(PatchConfig.EnforcerFeedback), PatchConfig.Read(PatchConfig.FeedbackFallbackTimeout),
                PatchConfig.Read(PatchConfig.FeedbackFallbackMaxSeconds), log, enforcerLatency),
            new EnforcerStartLeadPatch(PatchConfig.Toggle(PatchConfig.EnforcerStartLead), PatchConfig.Read(PatchConfig.StartLeadCapSeconds),
                PatchConfig.Read(PatchConfig.StartLeadMaxMeters), log, enforcerLatency),
            new EnforcerDashLengthPatch(PatchConfig.Read(PatchConfig.EnforcerDashLengthMultiplier), log),
            new EnforcerExitSmoothingPatch(PatchConfig.Toggle(PatchConfig.EnforcerExitSmoothing), PatchConfig.Read(PatchConfig.ExitSmoothSeconds), log, enforcerLatency),
            new EnforcerGhostDashPatch(PatchConfig.Toggle(PatchConfig.EnforcerGhostDash), PatchConfig.Read(PatchConfig.FeedbackFallbackTimeout),
                PatchConfig.Read(PatchConfig.FeedbackFallbackMaxSeconds), log, enforcerLatency),
            new EnforcerLocalEndPatch(PatchConfig.Toggle(PatchConfig.EnforcerLocalEnd), log, enforcerLatency),
        ];
        // Gets the same server-active check used for the host detector.
        new SkillPatchInstaller(Logger.LogInfo, GameLatency.IsNetworkServerActive, patches).InstallAll();
        // Options registration waits for the game's load to finish, or runs at once if loading is
        // already done.
        if (RoR2Application.loadFinished)
        {
            RoOIntegration.TryRegister(Logger, Config);
        }
        else
        {
            RoR2Application.onLoad += () => RoOIntegration.TryRegister(Logger, Config);
        }
        LoaderHudModule.Initialize(Logger);
        // One summary line lists each patch as Name=tripped or Name=its install status.
        Logger.LogInfo($"[RoR2LatencyMod] patches: {string.Join(", ", patches.Select(patch => $"{patch.Name}={(patch.IsTripped ? "tripped" : patch.InstallStatus)}"))}");
    }
}
