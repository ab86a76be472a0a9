/*
 * Records the local authority body's charged punches and shows the latest ones as a multi-line HUD
 * readout. A Harmony postfix on BaseSwingChargedFist.OnEnter snapshots the punch speed and aim
 * alignment into a shared static tracker. A postfix on GroundSlam.DetonateAuthority reports slams
 * that hit something, and the onHitAuthorityGlobal event asks the tracker to record a hit. The
 * hooks are installed lazily from Awake or Read, shared by every instance, and removed when the
 * last instance is destroyed. Read prefers a list from PunchHitsProvider, otherwise snapshots the
 * tracker, and rebuilds its text only when a cached fingerprint changes.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using EntityStates.Loader;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RoR2LatencyMod
{
    // 拳速记录 HUD 元素：记录最近 N 条蓄力拳命中事件的速度与 aim 对齐度。
    // 数据来自本文件自有的钩子（BaseSwingChargedFist.OnEnter postfix、onHitAuthorityGlobal 事件、
    // GroundSlam.DetonateAuthority postfix）；外部若赋值 PunchHitsProvider 则优先采用。
    public sealed class LoaderHudPunchRecord : LoaderHudElement
    {
        // 外部提供者：返回命中列表；返回 null 时回退自有跟踪器。
        public static Func<LoaderHudContext, IReadOnlyList<PunchHit>> PunchHitsProvider;

        // 自有记录条数，挂在 LoaderHud 配置节之下。
        const string ConfigSection = "Loader HUD";
        const string CountKey = "HUD_PunchRecord_Count";
        /// <summary>
        /// Harmony id used by UnpatchAll in ShutdownHooks, so it must stay unique to these two
        /// postfixes.
        /// </summary>
        const string HarmonyId = "com.brirovel.ror2latency.LoaderHud.PunchRecord";

        /// <summary>
        /// One tracker is shared by all instances and all three hooks; ShutdownHooks clears it, so
        /// records do not outlive the last instance.
        /// </summary>
        static readonly LoaderHudPunchTracker Tracker = new LoaderHudPunchTracker();
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("RoR2LatencyMod.LoaderHud");

        /// <summary>
        /// Static hooks have no instance, so RecordingEnabled reads the Enabled flag through this
        /// field; it stays null until the first Read, so nothing is recorded before then.
        /// </summary>
        static LoaderHudConfig recordingConfig;
        /// <summary>
        /// Stays null until EnsureRecordCountEntry binds it; Read then falls back to 3.
        /// </summary>
        static ConfigEntry<int> recordCount;
        static Harmony harmony;
        static bool hooksInstalled;

        // 安装失败置位：之后永不重试安装。
        static bool hooksFailed;
        /// <summary>
        /// Set by the first exception in any hook callback and stops recording; unlike hooksFailed
        /// it is reset in ShutdownHooks, so hooks reinstalled later record again.
        /// </summary>
        static bool hookFaulted;

        // 最后一个存活实例：静态回调的异常经 active.Fault 上报。
        static LoaderHudPunchRecord active;

        // 生命周期引用计数：OnDestroy 归零后卸载钩子。
        static int liveInstances;

        readonly StringBuilder valueBuilder = new StringBuilder(128);
        /// <summary>
        /// cachedExternal and cachedExternalCount describe the provider list seen last frame (null
        /// and -1 when the tracker was used); with cachedVersion, cachedBodyId and cachedCount they
        /// form the fingerprint Read compares.
        /// </summary>
        IReadOnlyList<PunchHit> cachedExternal;
        string cachedValue;
        int cachedVersion = -1;
        int cachedBodyId = int.MinValue;
        int cachedCount = -1;
        int cachedExternalCount = -1;

        /// <summary>
        /// Looked up on every call with the current language, so a language change shows on the
        /// next frame.
        /// </summary>
        static string Label => LabelTable.Get("hud.label.punchSpeed", LabelLanguageProbe.Current);

        /// <summary>
        /// Each Awake increments liveInstances, and OnDestroy decrements it to decide when the
        /// hooks can be removed.
        /// </summary>
        void Awake()
        {
            active = this;
            liveInstances++;
            EnsureHooks();
        }

        void OnDestroy()
        {
            if (active == this) active = null;
            // Only the last instance tears the hooks down; the reset to 0 keeps the count from
            // staying negative if OnDestroy runs more often than Awake.
            if (--liveInstances > 0) return;
            liveInstances = 0;
            ShutdownHooks();
        }

        /// <summary>
        /// The finally block always resets the install flags, so a later Awake reinstalls the hooks
        /// unless hooksFailed is set; removing a handler that was never added is harmless for a C#
        /// event.
        /// </summary>
        static void ShutdownHooks()
        {
            try
            {
                BaseSwingChargedFist.onHitAuthorityGlobal -= OnChargedFistHit;
                // Removes only the patches registered under HarmonyId; harmony is null if
                // installation never got this far.
                harmony?.UnpatchAll(HarmonyId);
            }
            catch (Exception exception)
            {
                Log.LogWarning("[LoaderHud] 拳速记录钩子卸载失败（只影响残留开销）：" + exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                harmony = null;
                hooksInstalled = false;
                hookFaulted = false;
                Tracker.Clear();
            }
        }

        // 每帧读取：外部提供者优先，否则自有跟踪器；结果按 (外部列表引用,条数,身体) / (跟踪器版本,身体,条数)
        // 指纹缓存复用。
        protected override LoaderHudReadout Read(in LoaderHudContext context)
        {
            CharacterBody body = context.Body;
            if (body == null) return LoaderHudReadout.None;
            // Returns at once once installed or failed; it also reinstalls hooks if they were shut
            // down while this instance still reads.
            EnsureHooks();
            // Hands this instance's Config to the static hooks; with several instances, the last
            // one to Read wins.
            if (!ReferenceEquals(recordingConfig, Config)) recordingConfig = Config;
            EnsureRecordCountEntry();

            int bodyId = body.GetInstanceID();
            // Defaults to 3 until the entry is bound, and the configured value is clamped again
            // here.
            int count = LoaderHudPunchRecordMath.ClampRecordCount(recordCount != null ? recordCount.Value : 3);
            IReadOnlyList<PunchHit> external = PunchHitsProvider != null ? PunchHitsProvider(context) : null;

            bool dirty;
            PunchRecord[] records = null;
            if (external != null)
            {
                // The list reference, its Count, the body and the record count are compared; a
                // provider that grows the same list from 2 to 3 entries is caught only through
                // Count.
                dirty = !ReferenceEquals(external, cachedExternal) || external.Count != cachedExternalCount
                    || bodyId != cachedBodyId || count != cachedCount;
                cachedExternal = external;
                cachedExternalCount = external.Count;
                if (dirty) records = LoaderHudMath.BuildPunchRecords(external, count);
            }
            else
            {
                // A provider that stopped returning a list leaves its text behind, so that counts
                // as a change too.
                dirty = cachedExternal != null || Tracker.Version != cachedVersion || bodyId != cachedBodyId || count != cachedCount;
                // Clearing the external fingerprint means a provider that returns a list again is
                // seen as a change.
                cachedExternal = null;
                cachedExternalCount = -1;
                if (dirty) records = Tracker.Snapshot(bodyId, count);
            }

            if (dirty)
            {
                // The tracker version is stored on the external path too, so switching back
                // triggers a rebuild only through the cachedExternal check.
                cachedVersion = Tracker.Version;
                cachedBodyId = bodyId;
                cachedCount = count;
                cachedValue = BuildValue(records);
            }

            // 缓存值为空（暂无记录）时返回 None。
            return string.IsNullOrEmpty(cachedValue) ? LoaderHudReadout.None : new LoaderHudReadout(Label, cachedValue, default, false, 1f);
        }

        // 多行拼接；空记录返回空串（Read 将其视为 None，文本隐藏）。
        string BuildValue(PunchRecord[] records)
        {
            // An empty string makes Read return None, which hides the element.
            if (records == null || records.Length == 0) return string.Empty;
            valueBuilder.Clear();
            for (int index = 0; index < records.Length; index++)
            {
                // Newlines go between lines only, so three records give three lines with no
                // trailing break.
                if (index > 0) valueBuilder.Append('\n');
                valueBuilder.Append(LoaderHudPunchRecordMath.FormatRecordLine(records[index]));
            }
            return valueBuilder.ToString();
        }

        // 记录条数配置项绑定在 LoaderHud 配置所在的配置文件中；绑定失败或配置尚未生成时保持默认值。
        static void EnsureRecordCountEntry()
        {
            // Binds at most once, and only after a Config with an Enabled entry exists, because
            // the entry goes into the same ConfigFile as Enabled.
            if (recordCount != null || recordingConfig == null || recordingConfig.Enabled == null) return;
            try
            {
                ConfigFile file = recordingConfig.Enabled.ConfigFile;
                if (file == null) return;
                // Bound with a default of 3 and the Min/Max range from LoaderHudPunchRecordMath;
                // the description is localized only at bind time.
                recordCount = file.Bind(ConfigSection, CountKey, 3,
                    new ConfigDescription(LabelTable.Get("hud.desc.punchCount", LabelLanguageProbe.Current),
                        new AcceptableValueRange<int>(LoaderHudPunchRecordMath.MinRecordCount, LoaderHudPunchRecordMath.MaxRecordCount)));
            }
            catch (Exception exception)
            {
                // recordCount stays null here, so each later Read tries to bind again.
                Log.LogWarning("[LoaderHud] 拳速记录条数配置未绑定，使用默认 3：" + exception.GetType().Name + ": " + exception.Message);
            }
        }

        // ---- 钩子 ----
        static void EnsureHooks()
        {
            // After one failed attempt, installation is never retried, not even after
            // ShutdownHooks.
            if (hooksInstalled || hooksFailed) return;
            try
            {
                MethodInfo swingEnter = AccessTools.Method(typeof(BaseSwingChargedFist), "OnEnter");
                MethodInfo groundSlamDetonate = AccessTools.Method(typeof(GroundSlam), "DetonateAuthority");
                // Both targets are checked before anything is patched, so a missing method patches
                // neither.
                if (swingEnter == null || groundSlamDetonate == null)
                {
                    throw new MissingMethodException("BaseSwingChargedFist.OnEnter=" + (swingEnter != null) +
                        ", GroundSlam.DetonateAuthority=" + (groundSlamDetonate != null));
                }
                harmony = new Harmony(HarmonyId);
                harmony.Patch(swingEnter,
                    postfix: new HarmonyMethod(typeof(LoaderHudPunchRecord), nameof(SwingOnEnterPostfix)));
                harmony.Patch(groundSlamDetonate,
                    postfix: new HarmonyMethod(typeof(LoaderHudPunchRecord), nameof(GroundSlamDetonatePostfix)));
                // The event is subscribed last, after both patches succeed.
                BaseSwingChargedFist.onHitAuthorityGlobal += OnChargedFistHit;
                hooksInstalled = true;
            }
            catch (Exception exception)
            {
                hooksFailed = true;
                Log.LogWarning("[LoaderHud] 拳速记录钩子安装失败，该项只显示空（其它 HUD/补丁不受影响）：" + exception.GetType().Name + ": " + exception.Message);
            }
        }

        // 记录开关：钩子正常且配置启用时才记录。
        static bool RecordingEnabled => !hooksFailed && !hookFaulted
            && recordingConfig != null && recordingConfig.Enabled != null && recordingConfig.Enabled.Value;
        /// <summary>
        /// Only the first callback exception is reported; it goes through the active instance's
        /// Fault, or to the log when no instance is alive.
        /// </summary>
        static void FaultHook(Exception exception)
        {
            if (hookFaulted) return;
            hookFaulted = true;
            LoaderHudPunchRecord instance = active;
            if (instance != null) instance.Fault(exception, Log);
            else Log.LogWarning("[LoaderHud] 拳速记录回调异常（HUD 未激活，已停用记录）：" + exception.GetType().Name + ": " + exception.Message);
        }

        // 出拳时快照本人速度与 aim 对齐度（仅本端权威体）。
        static void SwingOnEnterPostfix(BaseSwingChargedFist __instance)
        {
            try
            {
                if (!RecordingEnabled || __instance == null) return;
                CharacterBody body = BodyOf(__instance);
                // Only bodies with authority are recorded, matching the authority-only hit event
                // and slam detonation.
                if (body == null || !body.hasAuthority) return;
                IPhysMotor motor = body.GetComponent<IPhysMotor>();
                Vector3 velocity = motor != null ? motor.velocity : Vector3.zero;
                // The state's punchSpeed is used when positive, otherwise the motor speed; the aim
                // dot always uses the motor velocity, which is zero without an IPhysMotor.
                double speed = __instance.punchSpeed > 0f ? __instance.punchSpeed : velocity.magnitude;
                // Without an inputBank, the body's forward direction stands in for the aim
                // direction.
                Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
                double aimDot = LoaderHudMath.DirectionDot(new Vec3(velocity.x, velocity.y, velocity.z), new Vec3(aim.x, aim.y, aim.z));
                Tracker.BeginPunch(body.GetInstanceID(), speed, aimDot);
            }
            catch (Exception exception) { FaultHook(exception); }
        }

        // 地面重击命中至少一个目标时上报给跟踪器。
        static void GroundSlamDetonatePostfix(GroundSlam __instance, BlastAttack.Result __result)
        {
            try
            {
                // __result is the BlastAttack.Result returned by DetonateAuthority; slams that hit
                // nothing are ignored.
                if (!RecordingEnabled || __instance == null || __result.hitCount <= 0) return;
                CharacterBody body = BodyOf(__instance);
                if (body == null || !body.hasAuthority) return;
                Tracker.ObserveSlam(body.GetInstanceID(), Time.timeAsDouble, true);
            }
            catch (Exception exception) { FaultHook(exception); }
        }

        // 蓄力拳命中事件：交给跟踪器尝试记录。
        static void OnChargedFistHit(BaseSwingChargedFist instance)
        {
            try
            {
                if (!RecordingEnabled || instance == null) return;
                CharacterBody body = BodyOf(instance);
                if (body == null || !body.hasAuthority) return;
                // Hits are timestamped with Time.timeAsDouble, the same clock the slam postfix
                // passes.
                Tracker.TryRecordHit(body.GetInstanceID(), Time.timeAsDouble);
            }
            catch (Exception exception) { FaultHook(exception); }
        }

        /// <summary>
        /// Returns null when the state is not attached to a state machine.
        /// </summary>
        static CharacterBody BodyOf(EntityState state)
        {
            EntityStateMachine machine = state != null ? state.outer : null;
            return machine != null ? machine.commonComponents.characterBody : null;
        }
    }
}
