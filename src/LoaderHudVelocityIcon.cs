/*
 * Draws an arrow that points along the body's velocity as seen on screen. It fades in with speed
 * and is tinted by how well the velocity lines up with the aim direction. Each Read measures
 * velocity, projects it into camera space for the angle, and builds the arrow once: a loaded
 * sprite if one resolves, otherwise three colored bars. It then applies rotation, placement and
 * tint only when they change, and marks shownFrame. Read never returns text; LateUpdate hides the
 * arrow on any frame where Read did not reach the end. The loaded icon is cached statically and
 * shared by all instances.
 */
using EntityStates.Loader;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2LatencyMod
{
    // 速度箭头的纯数学：速度为 0 时完全不显示；0→20 m/s 用 smoothstep 平滑提亮。
    public static class LoaderVelocityIconMath
    {
        /// <summary>
        /// At this speed and above, the arrow is fully visible.
        /// </summary>
        public const double FullVisibilitySpeedMetersPerSecond = 20d;

        public static double Visibility(double speedMetersPerSecond)
        {
            if (double.IsNaN(speedMetersPerSecond) || speedMetersPerSecond <= 0d) return 0d;
            if (speedMetersPerSecond >= FullVisibilitySpeedMetersPerSecond) return 1d;
            double progress = speedMetersPerSecond / FullVisibilitySpeedMetersPerSecond;
            // Smoothstep: 10 m/s gives p = 0.5 and 0.5 visibility; 5 m/s gives p = 0.25 and about
            // 0.156.
            return progress * progress * (3d - 2d * progress);
        }

        // 方向点积夹入 [-1, 1]、NaN 归零后映射为对齐度颜色。
        public static RgbColor AimColor(double directionDot)
        {
            double value = double.IsNaN(directionDot) ? 0d
                : Math.Max(-1d, Math.Min(1d, directionDot));
            // Maps the dot from [-1, 1] to [0, 1]: -1 becomes 0, 0 becomes 0.5, and 1 becomes 1.
            return LoaderHudMath.AimAlignmentColor(0.5 * (value + 1d));
        }
    }

    // 速度箭头 HUD 元素：按实测速度平滑提亮；箭头指向屏幕空间的速度方向；颜色按速度与 aim 方向的对齐度
    // 渐变（UseAimGradient=true；否则使用配置的文本色）。
    public sealed class LoaderHudVelocityIcon : LoaderHudElement
    {
        public const string DefaultIconAddress = "Textures/MiscIcons/texBasicArrowRight";
        // 图标按地址缓存加载结果，地址改变时重新加载。
        static Sprite cachedIcon;
        static string cachedIconAddress;
        static bool iconLoadAttempted;

        const float IconSizePixels = 32f;
        const float ArrowShaftLength = 24f;
        const float ArrowShaftWidth = 3f;
        const float ArrowHeadLength = 10f;
        const float ArrowHeadOffset = 4f;

        /// <summary>
        /// A new address takes effect only when EnsureIconLoaded runs again, in Awake or when an
        /// element first builds its visuals.
        /// </summary>
        public static string IconAddress = DefaultIconAddress;
        public static bool UseAimGradient = true;

        RectTransform iconRoot;
        Image iconImage;
        Image arrowShaft;
        Image arrowHeadUpper;
        Image arrowHeadLower;
        /// <summary>
        /// Set to Time.frameCount at the end of a successful Read; LateUpdate hides the arrow when
        /// it differs.
        /// </summary>
        int shownFrame = -1;
        LoaderHudMotionSample motion;
        float appliedAngle = float.NaN;   // 角度变化 ≤ 0.01° 时不重写 transform
        Color appliedTint;
        bool tintApplied;
        /// <summary>
        /// NaN makes the first comparison in UpdatePlacement fail, so the first call always writes;
        /// appliedScale starts as NaN for the same reason.
        /// </summary>
        Vector2 appliedAnchor = new Vector2(float.NaN, float.NaN);
        Vector2 appliedParentSize;
        Vector2 appliedOffset;
        float appliedScale = float.NaN;

        void Awake()
        {
            // 优先使用贴图图标；不可用时使用色块箭头。
            EnsureIconLoaded();
        }

        protected override LoaderHudReadout Read(in LoaderHudContext context)
        {
            CharacterBody body = context.Body;
            if (body == null) return LoaderHudReadout.None;

            Vector3 velocity;
            // No velocity sample means no arrow this frame; LateUpdate hides it because shownFrame
            // is not updated.
            if (!LoaderHudMotion.TryGetVelocity(body, ref motion, context.DeltaSeconds, out velocity))
            {
                return LoaderHudReadout.None;
            }

            double visibility = LoaderVelocityIconMath.Visibility(velocity.magnitude);
            // Zero speed returns before any visual is built or touched.
            if (visibility <= 0d) return LoaderHudReadout.None;

            // 将速度换算到相机空间，得到屏幕上的方向。
            Camera camera = context.Hud != null && context.Hud.cameraRigController != null
                ? context.Hud.cameraRigController.sceneCam : null;
            // Falls back to Camera.main when the HUD has no scene camera.
            if (camera == null) camera = Camera.main;
            if (camera == null) return LoaderHudReadout.None;

            // In camera space, x is screen right and y is screen up; the depth component is
            // ignored.
            Vector3 screenVelocity = camera.transform.InverseTransformDirection(velocity);
            // Motion almost entirely along the view axis (under about 0.01 m/s across the screen)
            // has no usable direction, so the arrow is hidden.
            if (screenVelocity.x * screenVelocity.x + screenVelocity.y * screenVelocity.y < 1e-4f)
            {
                return LoaderHudReadout.None;
            }

            // 与 LoaderHudSpeedText 一致：速度与 aim 方向的点积。
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            // An aim direction that is near zero also falls back to forward.
            if (aim.sqrMagnitude < 1e-6f) aim = body.transform.forward;
            double directionDot = LoaderHudMath.DirectionDot(
                new Vec3(velocity.x, velocity.y, velocity.z), new Vec3(aim.x, aim.y, aim.z));

            EnsureVisual();
            UpdatePlacement();
            // The bars point along +x, so 0° means moving right on screen and 90° means moving up.
            float angle = Mathf.Atan2(screenVelocity.y, screenVelocity.x) * Mathf.Rad2Deg;

            if (!iconRoot.gameObject.activeSelf) iconRoot.gameObject.SetActive(true);
            if (float.IsNaN(appliedAngle) || Mathf.Abs(angle - appliedAngle) > 0.01f)
            {
                appliedAngle = angle;
                iconRoot.localEulerAngles = new Vector3(0f, 0f, angle);
            }

            Color baseTint = Config.TextColor.Value;
            // For example, text alpha 1 × opacity 0.8 × visibility 0.5 gives an alpha of 0.4.
            float alpha = Mathf.Clamp01(baseTint.a * Config.Opacity.Value) * (float)visibility;
            Color tint;
            if (UseAimGradient)
            {
                RgbColor aimColor = LoaderVelocityIconMath.AimColor(directionDot);
                tint = new Color((float)aimColor.R, (float)aimColor.G, (float)aimColor.B, alpha);
            }
            else
            {
                tint = new Color(baseTint.r, baseTint.g, baseTint.b, alpha);
            }
            ApplyTint(tint);
            // 箭头不产生文本输出，只记录本帧已显示。
            shownFrame = Time.frameCount;
            // The readout carries no text; the arrow is shown only through its own GameObjects.
            return LoaderHudReadout.None;
        }

        protected override void OnHidden()
        {
            motion = default;
        }

        // 本帧未显示、已禁用或已出错时隐藏箭头。
        void LateUpdate()
        {
            if (iconRoot == null) return;
            try
            {
                // The arrow stays visible only if Read reached its end this same frame and the
                // element is enabled and not faulted.
                if (Config == null || Faulted || !Config.Enabled.Value || shownFrame != Time.frameCount)
                {
                    if (iconRoot.gameObject.activeSelf) iconRoot.gameObject.SetActive(false);
                }
            }
            catch (Exception exception)
            {
                // Exceptions here go through the element's Fault with no log source.
                Fault(exception, null);
            }
        }

        void EnsureVisual()
        {
            // Builds the visuals once; later calls return immediately.
            if (iconRoot != null) return;

            RectTransform self = (RectTransform)transform;
            self.pivot = new Vector2(0.5f, 0.5f);
            self.sizeDelta = new Vector2(IconSizePixels, IconSizePixels);

            GameObject container = new GameObject("VelocityIcon", typeof(RectTransform));
            iconRoot = (RectTransform)container.transform;
            iconRoot.SetParent(transform, false);
            iconRoot.anchorMin = new Vector2(0.5f, 0.5f);
            iconRoot.anchorMax = new Vector2(0.5f, 0.5f);
            iconRoot.pivot = new Vector2(0.5f, 0.5f);
            iconRoot.sizeDelta = new Vector2(IconSizePixels, IconSizePixels);
            iconRoot.anchoredPosition = Vector2.zero;

            // 优先贴图图标；不可用时使用色块箭头。
            iconImage = container.AddComponent<Image>();
            iconImage.raycastTarget = false;
            iconImage.preserveAspect = true;
            // Starts disabled and is enabled below only if a sprite resolves.
            iconImage.enabled = false;

            // 色块箭头：箭杆 + 两段斜向箭头。
            arrowShaft = CreateArrowPart("Shaft", new Vector2(ArrowShaftLength, ArrowShaftWidth), new Vector2(-2f, 0f), 0f);
            arrowHeadUpper = CreateArrowPart("HeadUpper", new Vector2(ArrowHeadLength, ArrowShaftWidth), new Vector2(12f, 4f), -45f);
            arrowHeadLower = CreateArrowPart("HeadLower", new Vector2(ArrowHeadLength, ArrowShaftWidth), new Vector2(12f, -4f), 45f);

            EnsureIconLoaded();
            bool iconResolved = cachedIcon != null;
            if (iconResolved) iconImage.sprite = cachedIcon;
            // Exactly one of the two is shown: the sprite, or the three bars.
            iconImage.enabled = iconResolved;
            arrowShaft.enabled = !iconResolved;
            arrowHeadUpper.enabled = !iconResolved;
            arrowHeadLower.enabled = !iconResolved;
        }

        Image CreateArrowPart(string name, Vector2 size, Vector2 position, float zDegrees)
        {
            GameObject part = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)part.transform;
            rect.SetParent(iconRoot, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            rect.localEulerAngles = new Vector3(0f, 0f, zDegrees);

            Image image = part.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        // 贴图加载：地址未变则沿用上一次加载结果；加载抛异常时清除记录，允许之后重试。
        static void EnsureIconLoaded()
        {
            string address = IconAddress;
            // The same address (ordinal comparison) reuses the last result, including a cached
            // null.
            if (iconLoadAttempted && string.Equals(address, cachedIconAddress, StringComparison.Ordinal)) return;
            iconLoadAttempted = true;
            cachedIconAddress = address;
            cachedIcon = null;
            // An empty address is recorded as attempted with no sprite, so the bars are used and
            // no load is retried.
            if (string.IsNullOrEmpty(address)) return;
            try
            {
                // 借助 DifficultyDef 的图标路径与 GetIconSprite() 加载贴图。
                DifficultyDef definition = new DifficultyDef(1f, "LoaderHudVelocityIcon", address, "LoaderHudVelocityIcon", Color.white, string.Empty, false);
                cachedIcon = definition.GetIconSprite();
            }
            catch (Exception)
            {
                cachedIcon = null;
                iconLoadAttempted = false;
                // Clearing the attempt after an exception lets the next call retry; a load that
                // returns null without throwing stays cached.
                cachedIconAddress = null;
            }
        }

        // 按配置的锚点、偏移与缩放放置元素；参数未变时不重写。
        void UpdatePlacement()
        {
            RectTransform parent = transform.parent as RectTransform;
            if (parent == null) return;

            Vector2 anchor = new Vector2(Config.AnchorX.Value, Config.AnchorY.Value);
            Vector2 size = parent.rect.size;
            // Offsets are converted to pixels against the parent's current size, so a resize also
            // counts as a change below.
            Vec2 delta = LoaderHudMath.AnchorPixelOffset(Config.OffsetX.Value, Config.OffsetY.Value, size.x, size.y, 1d);
            Vector2 offset = new Vector2((float)delta.X, (float)delta.Y);
            float scale = Config.Scale.Value;
            // Unity's Vector2 == compares within a small epsilon, so tiny drifts do not rewrite
            // the transform.
            if (anchor == appliedAnchor && size == appliedParentSize && offset == appliedOffset && scale == appliedScale) return;
            appliedAnchor = anchor;
            appliedParentSize = size;
            appliedOffset = offset;
            appliedScale = scale;

            RectTransform rect = (RectTransform)transform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.anchoredPosition = offset;
            rect.localScale = new Vector3(scale, scale, 1f);
        }

        // 颜色未变时不重写。
        void ApplyTint(Color tint)
        {
            // The first call always applies the tint because tintApplied starts false; after that,
            // it skips a repeated color.
            if (tintApplied && tint == appliedTint) return;
            tintApplied = true;
            appliedTint = tint;
            iconImage.color = tint;
            arrowShaft.color = tint;
            arrowHeadUpper.color = tint;
            arrowHeadLower.color = tint;
        }
    }
}
