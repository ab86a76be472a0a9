// Stand-in for RoR2's HUD pieces (RoR2.UI): the HUD with its main container, target body and
// camera rig; the crosshair manager that picks the body's crosshair each frame (the sprint
// crosshair while sprinting, else an override request, else the body's default) and instantiates
// it; the Loader hook crosshair that raises its range events from a world raycast; and the game's
// text component with its language default font.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2.UI
{
    public sealed class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
    }

    public sealed class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public CharacterBody targetCharacterBody;
        public CameraRigController cameraRigController;

        // The HUD prefab's 1920 x 1080 main container.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            mainContainer.transform.SetParent(transform, false);
            ((RectTransform)mainContainer.transform).sizeDelta = new Vector2(1920f, 1080f);
        }
    }

    public sealed class HudElement : MonoBehaviour
    {
        public CharacterBody targetCharacterBody;
    }

    public sealed class CrosshairController : MonoBehaviour
    {
    }

    public static class CrosshairUtils
    {
        private static readonly Dictionary<CharacterBody, GameObject> Overrides = new Dictionary<CharacterBody, GameObject>();

        public static GameObject GetCrosshairPrefabForBody(CharacterBody body) =>
            Overrides.TryGetValue(body, out GameObject prefab) && prefab ? prefab : body.defaultCrosshairPrefab;

        public static void RequestOverrideForBody(CharacterBody body, GameObject prefab) => Overrides[body] = prefab;

        public static void RemoveOverrideForBody(CharacterBody body) => Overrides.Remove(body);
    }

    // Sits on the HUD and shows the crosshair of the HUD's target body.
    public sealed class CrosshairManager : MonoBehaviour
    {
        private GameObject currentCrosshairPrefab;
        private CrosshairController crosshairController;

        private void LateUpdate()
        {
            HUD hud = GetComponent<HUD>();
            UpdateCrosshair(hud ? hud.targetCharacterBody : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCrosshair(CharacterBody targetBody)
        {
            GameObject prefab = null;
            if (targetBody)
            {
                prefab = targetBody.isSprinting && targetBody.useSprintCrosshair && targetBody.sprintCrosshairPrefabOverride
                    ? targetBody.sprintCrosshairPrefabOverride
                    : CrosshairUtils.GetCrosshairPrefabForBody(targetBody);
            }

            if (prefab == currentCrosshairPrefab)
            {
                return;
            }

            if (crosshairController)
            {
                Destroy(crosshairController.gameObject);
            }

            crosshairController = null;
            currentCrosshairPrefab = prefab;
            if (prefab)
            {
                GameObject crosshair = Instantiate(prefab, transform);
                if (crosshair.GetComponent<HudElement>() is HudElement element && element)
                {
                    element.targetCharacterBody = targetBody;
                }

                crosshairController = crosshair.GetComponent<CrosshairController>();
            }
        }
    }

    // The Loader's hook range circle: raises onEnterRange and onExitRange as world geometry along
    // the body's aim comes within range or leaves it.
    public sealed class LoaderHookCrosshairController : MonoBehaviour
    {
        public float range;
        public UnityEvent onAvailable = new UnityEvent();
        public UnityEvent onUnavailable = new UnityEvent();
        public UnityEvent onEnterRange = new UnityEvent();
        public UnityEvent onExitRange = new UnityEvent();

        private bool inRange;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            HudElement element = GetComponent<HudElement>();
            CharacterBody body = element ? element.targetCharacterBody : null;
            InputBankTest input = body ? body.inputBank : null;
            if (!input)
            {
                return;
            }

            Ray aim = input.GetAimRay();
            bool nowInRange = Physics.Raycast(aim.origin, aim.direction, out _, range, LayerIndex.world.mask);
            if (nowInRange != inRange)
            {
                inRange = nowInRange;
                (inRange ? onEnterRange : onExitRange).Invoke();
            }
        }
    }

    public sealed class HGTextMeshProUGUI : TextMeshProUGUI
    {
        private bool languageDefault;

        // Host side: the current language's font.
        public static TMP_FontAsset defaultLanguageFont { get; set; }

        public bool useLanguageDefaultFont
        {
            get => languageDefault;
            set
            {
                languageDefault = value;
                if (value)
                {
                    font = defaultLanguageFont;
                }
            }
        }
    }
}
