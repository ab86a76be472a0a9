/*
 * Moves the dash start position that the local client reports for the Enforcer's heavy and light
 * shield dash states forward along the dash direction, just before NetworkStateMachine sends that
 * state. Install resolves the reflection members, registers a Harmony prefix on SendSetEntityState
 * and then publishes the static instance. The prefix reads the current state of the indexed state
 * machine and passes it to ApplyLead. ApplyLead turns the capped one-way latency into a distance
 * through PredictionMath, shortens it at a world raycast hit and at a configured maximum, and
 * writes the result into positionFromAuthority. When EnforcerGhostDashPatch supplies ghost inputs,
 * the ghost origin and direction are used, and the ghost lead and vehicle are updated too.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using EntityStates.Enforcer;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2LatencyMod
{
    /// <summary>
    /// Enforcer 冲刺起点前推：客户端在 NetworkStateMachine.SendSetEntityState 发送前，把 positionFromAuthority
    /// 沿冲刺方向前推 min(单程延迟U, capSeconds) 对应的距离；前方有墙时按射线距离缩短，并受最大前推距离限制。
    /// </summary>
    public sealed class EnforcerStartLeadPatch : SkillPatch
    {
        private const string Tag = "EnforcerStartLead";
        /// <summary>
        /// Assigned at the end of Install; the static prefix returns at once while it is null, so
        /// no lead is applied before installation has finished.
        /// </summary>
        private static EnforcerStartLeadPatch instance;
        /// <summary>
        /// The Physics.Raycast overload taking an out RaycastHit and a layer mask, resolved by
        /// ResolveRaycast and shared with RaycastDistance.
        /// </summary>
        private static MethodInfo raycastMethod;
        private static PropertyInfo raycastDistanceProperty;
        private static FieldInfo stateMachinesField;
        /// <summary>
        /// Keyed by the exact dash state type; ApplyLead looks up state.GetType(), so a subclass of
        /// either dash type gets no lead.
        /// </summary>
        private readonly Dictionary<Type, FieldInfo> positionFromAuthorityByType = new Dictionary<Type, FieldInfo>();

        public EnforcerStartLeadPatch(Func<bool> isEnabled,
                                      Func<float> startLeadCapSeconds,
                                      Func<float> startLeadMaxMeters,
                                      DiagLog diag = null,
                                      LatencyEstimator latency = null)
            : base("EnforcerStartLead", PatchSide.Client, isEnabled, diag, latency)
        {
            // Both settings are stored as delegates and read on every send, so changed values
            // apply without reinstalling.
            StartLeadCapSeconds = startLeadCapSeconds;
            StartLeadMaxMeters = startLeadMaxMeters;
        }

        public Func<float> StartLeadCapSeconds { get; }
        public Func<float> StartLeadMaxMeters { get; }

        protected override void Install()
        {
            // Checked first because the non-ghost path of ApplyLead reads and casts this field's
            // value without its own null check.
            if (characterMotorVelocityField == null)
            {
                throw new MissingMemberException("RoR2.CharacterMotor.velocity not found");
            }
            // Resolved here so a missing Physics API makes installation fail instead of the first
            // dash.
            ResolveRaycast();
            stateMachinesField = AccessTools.Field(typeof(NetworkStateMachine), "stateMachines");
            MethodInfo sendMethod = AccessTools.Method(
                typeof(NetworkStateMachine), "SendSetEntityState", new Type[] { typeof(int) });
            if (stateMachinesField == null || sendMethod == null)
            {
                throw new MissingMemberException(
                    $"NetworkStateMachine members missing: stateMachines={stateMachinesField != null}, "
                    + $"SendSetEntityState={sendMethod != null}");
            }
            // Both dash variants must have the field, or installation throws; FindField also
            // searches base types, so an inherited field is accepted.
            foreach (Type dashType in new Type[] { typeof(ProxyShieldDashHeavy), typeof(ProxyShieldDashLight) })
            {
                FieldInfo field = FindField(dashType, "positionFromAuthority");
                if (field == null)
                {
                    throw new MissingMemberException(dashType.FullName + " positionFromAuthority not found");
                }
                positionFromAuthorityByType[dashType] = field;
            }
            var harmony = new Harmony("com.brirovel.ror2latency." + Name);
            harmony.Patch(
                sendMethod,
                prefix: new HarmonyMethod(typeof(EnforcerStartLeadPatch),
                    nameof(SendSetEntityStatePrefix)));
            // Set only after every lookup succeeded and the patch was applied; if anything above
            // throws, it stays null and the prefix does nothing.
            instance = this;
            Diag?.Info(
                "EnforcerStartLead: installed (lead applied in NetworkStateMachine.SendSetEntityState, "
                + "once per msg48). HandleSetEntityState 全路径核对结论：服务端不校验上报的 positionFromAuthority"
                + "（NetworkStateMachine.cs:79-110 只查归属 → ProxyShieldDash.cs:119-126 OnDeserialize → "
                + "EntityStateMachine.cs:174-193 SetState → ProxyShieldDash.cs:128 OnEnter → "
                + "EnforcerVehicleDashController.cs:116-126 ActivateVehicle，无范围检查/拒绝/回滚）→ 启用起点前推。");
        }

        // 只前推 stateMachines[n] 当前状态（严格同类型字典匹配）。
        private static void SendSetEntityStatePrefix(NetworkStateMachine __instance, int stateMachineIndex)
        {
            EnforcerStartLeadPatch self = instance;
            if (self == null)
            {
                return;
            }
            self.Guard(() => self.ApplyLeadBeforeSend(__instance, stateMachineIndex));
        }

        private void ApplyLeadBeforeSend(NetworkStateMachine networker, int stateMachineIndex)
        {
            // stateMachines is read by reflection; a missing array or an index outside it skips
            // the lead, and the send itself goes ahead unchanged.
            EntityStateMachine[] machines =
                stateMachinesField != null ? stateMachinesField.GetValue(networker) as EntityStateMachine[] : null;
            if (machines == null || stateMachineIndex < 0 || stateMachineIndex >= machines.Length)
            {
                return;
            }
            EntityStateMachine machine = machines[stateMachineIndex];
            if (machine != null && machine.state != null)
            {
                ApplyLead(machine.state);
            }
        }

        private void ApplyLead(EntityState state)
        {
            // Runs only when this client has effective authority over the entity, so the only
            // position changed is one this client is about to report.
            if (!ShouldRun() || !IsLocalAuthority(state))
            {
                return;
            }
            // Any state other than the two registered dash types returns here.
            if (!positionFromAuthorityByType.TryGetValue(state.GetType(), out FieldInfo field))
            {
                return;
            }
            double u;
            // No estimator, no estimate, or a one-way latency of zero or less leaves nothing to
            // compensate.
            if (Latency == null || !Latency.TryGetOneWayLatency(out u) || u <= 0d)
            {
                return;
            }
            var cache = state.outer.commonComponents;
            bool ghostDash = EnforcerGhostDashPatch.TryGetGhostLeadInputs(
                state, out Vector3 ghostOrigin, out Vector3 ghostDirection, out double ghostSpeed);
            Vector3 dashDirection;
            double baseSpeed;
            Vector3 origin;
            if (ghostDash)
            {
                dashDirection = ghostDirection;
                baseSpeed = ghostSpeed;
                // This origin is used only for the wall raycast; the body's core position is
                // preferred over the ghost origin.
                origin = cache.characterBody != null ? cache.characterBody.corePosition : ghostOrigin;
            }
            else
            {
                dashDirection = cache.characterDirection != null
                    ? cache.characterDirection.forward
                    : state.outer.transform.forward;
                // Flattened to the horizontal plane; a facing that points almost straight up or
                // down leaves a near-zero vector, and the lead is skipped rather than normalising
                // it.
                dashDirection.y = 0f;
                if (dashDirection.sqrMagnitude < 1e-6f)
                {
                    return;
                }
                dashDirection = dashDirection.normalized;
                object motor = cache.characterMotor;
                Vector3 motorVelocity = motor != null ? (Vector3)characterMotorVelocityField.GetValue(motor) : Vector3.zero;
                // Only velocity along the dash direction counts, clamped at zero. Example:
                // velocity (3, 0, 4) with direction (0, 0, 1) gives 4 m/s, while moving backward
                // gives 0.
                baseSpeed = Math.Max(0d, Vector3.Dot(motorVelocity, dashDirection));
                origin = cache.characterBody != null
                    ? cache.characterBody.corePosition
                    : state.outer.transform.position;
                if (baseSpeed <= 0.01)
                {
                    Diag?.Throttled("EnforcerStartLead.nospeed",
                        $"{Tag}: no lead, dash-direction speed={baseSpeed:F2}m/s "
                        + $"(motor velocity=({motorVelocity.x:F2},{motorVelocity.y:F2},{motorVelocity.z:F2})), "
                        + $"U={u:F3}s.");
                    return;
                }
            }
            // Only the ghost path can reach this with a low speed, because the non-ghost path has
            // already returned; the ghost lead is set to zero.
            if (baseSpeed <= 0.01)
            {
                Diag?.Throttled("EnforcerStartLead.ghostnospeed",
                    $"{Tag}: ghost owns the dash but initial dash speed={baseSpeed:F2}m/s; no lead.");
                EnforcerGhostDashPatch.SetGhostLead(state, 0d, 0d);
                return;
            }
            // The configured cap is clamped to at least 0 and at most
            // PredictionMath.StartLeadCapSeconds; a null delegate counts as 0.
            double capSeconds = Math.Min(Math.Max(0f, StartLeadCapSeconds?.Invoke() ?? 0f), PredictionMath.StartLeadCapSeconds);
            // Example: U = 0.12 s with a cap of 0.08 s gives input = 0.08 s, and capped is
            // reported as true below.
            double input = Math.Min(Math.Max(0d, u), capSeconds);
            double raw = PredictionMath.StartLead(baseSpeed, input);
            // The ray is cast only as far as the raw lead; with no hit, or a raw lead of 0.01 m or
            // less, the wall distance stays infinite.
            double wallDistance = raw > 0.01
                ? RaycastDistance(origin, dashDirection, (float)raw)
                : double.PositiveInfinity;
            double leadMeters = PredictionMath.StartLeadWithWall(baseSpeed, input, wallDistance);
            // The small tolerance keeps float rounding from being reported as wall shortening.
            bool wallClamped = leadMeters < raw - 0.0001;
            double maxMeters = StartLeadMaxMeters?.Invoke() ?? 0f;
            // A maximum of zero or less applies no hard cap.
            bool hardCap = maxMeters > 0d && leadMeters > maxMeters;
            if (hardCap)
            {
                leadMeters = maxMeters;
            }
            if (leadMeters <= 0.001)
            {
                Diag?.Throttled("EnforcerStartLead.zero",
                    $"{Tag}: no lead after wall/cap (raw={raw:F2}m, wallDistance="
                    + (double.IsPositiveInfinity(wallDistance) ? "-" : wallDistance.ToString("F2"))
                    + $", capSeconds={capSeconds:F2}, maxMeters={maxMeters:F2}, U={u:F3}s, ghost={ghostDash}).");
                if (ghostDash)
                {
                    EnforcerGhostDashPatch.SetGhostLead(state, 0d, 0d);
                }
                return;
            }
            Vector3 start = (Vector3)field.GetValue(state);
            // The ghost path leads from the ghost origin; otherwise the lead starts from the
            // position already stored in the state.
            Vector3 lead = ghostDash
                ? ghostOrigin + dashDirection * (float)leadMeters
                : start + dashDirection * (float)leadMeters;
            field.SetValue(state, lead);
            if (ghostDash)
            {
                EnforcerGhostDashPatch.SetGhostLead(state, input, leadMeters);
                EnforcerVehicleDashController controller = state.outer.GetComponent<EnforcerVehicleDashController>();
                if (controller != null)
                {
                    // On the ghost path the vehicle is also activated at the led position, not
                    // only reported there.
                    controller.ActivateVehicle(lead);
                }
            }
            // True when the measured latency exceeded the cap, so part of it went uncompensated.
            bool capped = u > input + 1e-6;
            bool hitWall = !double.IsPositiveInfinity(wallDistance);
            Diag?.Info(
                $"{Tag}: lead={leadMeters:F2}m speed={baseSpeed:F2}m/s dir=({dashDirection.x:F2},{dashDirection.z:F2}) "
                + $"U={u:F3}s {Latency.Describe()} cap={capSeconds:F2}s capped={capped} "
                + $"wallHit={hitWall} wallDistance={(hitWall ? wallDistance.ToString("F2") : "-")} "
                + $"wallShortened={wallClamped} hardCapHit={hardCap} ghost={ghostDash} "
                + $"reported=({lead.x:F2},{lead.z:F2})");
        }

        internal static void ResolveRaycast()
        {
            // Looks the types up by name and throws if any piece is missing, so Install fails
            // early instead of failing on a dash.
            Type physics = AccessTools.TypeByName("UnityEngine.Physics");
            Type hit = AccessTools.TypeByName("UnityEngine.RaycastHit");
            if (physics == null || hit == null)
            {
                throw new MissingMemberException(
                    $"UnityEngine.Physics/RaycastHit not found: physics={physics != null}, hit={hit != null}");
            }
            raycastMethod = physics.GetMethod("Raycast", new Type[]
            {
                typeof(Vector3), typeof(Vector3), hit.MakeByRefType(), typeof(float), typeof(int),
            });
            raycastDistanceProperty = hit.GetProperty("distance");
            if (raycastMethod == null || raycastDistanceProperty == null)
            {
                throw new MissingMemberException(
                    "Physics.Raycast(Vector3, Vector3, out RaycastHit, float, int) not found: "
                    + $"method={raycastMethod != null}, distance={raycastDistanceProperty != null}");
            }
        }

        internal static double RaycastDistance(Vector3 origin, Vector3 direction, float maxDistance)
        {
            // Resolved lazily when this internal helper is called before Install has run.
            if (raycastMethod == null)
            {
                ResolveRaycast();
            }
            // args[2] receives the out RaycastHit after Invoke; only the world layer mask is
            // tested, so other layers never shorten the lead.
            var args = new object[] { origin, direction, null, maxDistance, LayerIndex.world.mask.value };
            bool hitAnything = (bool)raycastMethod.Invoke(null, args);
            // Positive infinity on a miss is the sentinel ApplyLead checks to tell a wall hit from
            // no hit.
            return hitAnything && args[2] != null
                ? Convert.ToSingle(raycastDistanceProperty.GetValue(args[2]))
                : double.PositiveInfinity;
        }

        // 只前推【本机=发送者】：要求本机对该实体有有效 authority。
        private static bool IsLocalAuthority(EntityState state)
        {
            // A state with no outer machine or network identity counts as not local.
            NetworkIdentity identity = state.outer != null ? state.outer.networkIdentity : null;
            return identity != null && Util.HasEffectiveAuthority(identity);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks from the given type up through its base classes and returns the first match,
            // or null if no type in the chain declares the name.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }
        /// <summary>
        /// Public instance field read by reflection; if it is null, Install throws.
        /// </summary>
        private static readonly FieldInfo characterMotorVelocityField =
            typeof(CharacterMotor).GetField("velocity", BindingFlags.Instance | BindingFlags.Public);
    }
}
