/*
 * Drives LoaderHudModule's readout rows on a game HUD. Each test builds a body at its own
 * far-apart position and attaches a HUD through Hud. It advances time with Frame.Step or Host.Run,
 * then reads rows back through Element, Text and Shown. The tests share static state, including
 * config entries, the punch provider, the icon address, NetworkServer.active, the language and the
 * default font, so every finally block puts the values back and destroys each object it made. The
 * cases cover each row's formula, the hiding rules, per-row trip isolation, localisation and live
 * layout settings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace RoR2LatencyMod.Tests;

/// <summary>
/// The Loader HUD jobs (J13-J18) and the rules all rows share, read from the rows that
/// LoaderHudModule puts on a game HUD of the stand-in game.
/// </summary>
public class LoaderHudTests
{
    /// <summary>
    /// Lists every row key; OnlyALiveLoaderShowsAnyRow asserts that each of these is hidden, so a
    /// new row must be added here to be covered.
    /// </summary>
    private static readonly string[] Keys = ["GrappleDuration", "GrappleLength", "SpeedText", "PunchRecord", "VelocityIcon", "GrappleEnergy"];

    // A game HUD watching the body; the plug-in's HUD.Awake postfix adds the readouts.
    internal static HUD Hud(CharacterBody body)
    {
        // Reading Host.Plugin makes sure the plug-in, and with it the HUD.Awake postfix, is loaded
        // before AddComponent wakes the HUD.
        _ = Host.Plugin;
        HUD hud = new GameObject("HUD").AddComponent<HUD>();
        hud.targetCharacterBody = body;
        return hud;
    }

    /// <summary>
    /// Rows sit under a child named RoR2LatencyMod.LoaderHud in the HUD's mainContainer, each one
    /// named by its key. If a row is missing, Find returns null and the chained call throws.
    /// </summary>
    internal static Transform Element(HUD hud, string key) =>
        hud.mainContainer.transform.Find("RoR2LatencyMod.LoaderHud").Find(key);

    internal static HGTextMeshProUGUI Text(HUD hud, string key) => Element(hud, key).Find("Text").GetComponent<HGTextMeshProUGUI>();

    // What the row shows without its rich-text tags, or null while it is hidden.
    internal static string Shown(HUD hud, string key)
    {
        HGTextMeshProUGUI text = Text(hud, key);
        // A row counts as hidden when its text component is disabled or its object is inactive
        // anywhere up the hierarchy. Tags such as <color=...> are stripped, so assertions compare
        // only the visible characters.
        return text.enabled && text.gameObject.activeInHierarchy ? Regex.Replace(text.text, "<[^>]*>", string.Empty) : null;
    }

    private static void AssertColor(Color expected, Color actual)
    {
        // Each channel gets a 0.001 tolerance to absorb float rounding in colours built from
        // config and lerps; on failure the message prints both colours.
        Assert.True(Math.Abs(expected.r - actual.r) < 1e-3f && Math.Abs(expected.g - actual.g) < 1e-3f
            && Math.Abs(expected.b - actual.b) < 1e-3f && Math.Abs(expected.a - actual.a) < 1e-3f, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Removes everything a test made, so no body, hook or HUD carries into later tests.
    /// </summary>
    private static void Destroy(params UnityEngine.Object[] objects)
    {
        foreach (UnityEngine.Object item in objects)
        {
            UnityEngine.Object.Destroy(item);
        }
    }

    // The hosting player fires the hook along the aim; it flies for one frame of the given length.
    private static GameObject FireHook(CharacterBody body, Vector3 aim, float seconds)
    {
        body.inputBank.aimDirection = aim;
        body.inputBank.skillHeld = true;
        // Makes this the hosting player; every caller resets it in its finally block.
        NetworkServer.active = true;
        EntityStateMachine hookMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Hook");
        hookMachine.SetState(new FireHook { projectilePrefab = World.LoaderHook });
        Frame.Step(seconds);
        // The hook is read back from the FireHook state, so the Hook machine must still be in
        // FireHook after the step.
        return ((FireHook)hookMachine.state).hookInstance;
    }

    [Fact]
    public void HookTimeShowsTheHookLifetimeLeftAndTurnsRedUnderAThird()
    {
        CharacterBody body = World.Loader(true, new Vector3(3000f, 0f, 0f));
        HUD hud = Hud(body);
        GameObject hook = null;
        try
        {
            hook = FireHook(body, Vector3.forward, 0.25f);
            hook.GetComponent<ProjectileStickOnImpact>().stuck = true;
            Host.Run(3f, 0.25f);
            // The stopwatch has run 3.25 s of the 5 s lifetime.
            Assert.Equal("Hook time\n1.75s", Shown(hud, "GrappleDuration"));
            // With 1.75 s left (0.35 of the lifetime), the time is above the one-third threshold,
            // so the text carries no colour tag.
            Assert.DoesNotContain("<color", Text(hud, "GrappleDuration").text);
            Frame.Step(0.25f);
            // 1.5 s left is 0.3 of the lifetime: the warm white (1, 0.94, 0.85) is 0.9 of the way from red.
            Assert.Equal("Hook time\n1.50s", Shown(hud, "GrappleDuration"));
            // 0.3 / (1/3) = 0.9, so each channel goes 90% of the way to the warm white. 0.94 x 0.9
            // = 0.846 and 0.85 x 0.9 = 0.765, which become D8 and C3.
            Assert.Contains("<color=#FFD8C3FF>", Text(hud, "GrappleDuration").text);
        }
        finally
        {
            NetworkServer.active = false;
            Destroy(hud.gameObject, hook, body.gameObject);
        }
    }

    [Fact]
    public void HookLengthShowsTheMetersFromTheAimOriginToTheHook()
    {
        CharacterBody body = World.Loader(true, new Vector3(3100f, 0f, 0f));
        HUD hud = Hud(body);
        GameObject hook = null;
        try
        {
            // 80 m/s for 0.15 s: the hook is 12 m up the aim, its contact point 0.1 m off along its up.
            hook = FireHook(body, new Vector3(0f, 0.6f, 0.8f), 0.15f);
            // The aim (0, 0.6, 0.8) is already unit length, so the hook lands 12 m out; one
            // decimal place keeps the small contact offset from showing.
            Assert.Equal("Hook length\n12.0 m", Shown(hud, "GrappleLength"));
        }
        finally
        {
            NetworkServer.active = false;
            Destroy(hud.gameObject, hook, body.gameObject);
        }
    }

    [Fact]
    public void SpeedShowsTheMotorSpeedWithAGrownFontAndTheAimLineWhileChargingAFist()
    {
        CharacterBody body = World.Loader(true, new Vector3(3200f, 0f, 0f));
        HUD hud = Hud(body);
        try
        {
            body.characterMotor.velocity = new Vector3(3f, 4f, 12f);
            // With BaseChargeFist in the Body machine, the Aim line appears and the font grows;
            // outside it the row shows the speed alone. |(3, 4, 12)| = 13.
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetState(new BaseChargeFist());
            Host.Run(1f);
            // 13 m/s against the aim (0, 0, 1): dot 12/13; font 20 x (1 + 0.6 x 13/40) = 23.9.
            Assert.Equal("Speed\n13.0 m/s\nAim 0.92", Shown(hud, "SpeedText"));
            Assert.Equal(23.9f, Text(hud, "SpeedText").fontSize, 0.06f);
        }
        finally
        {
            // Leaves the charge state before the body is destroyed.
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetState(new EntityStates.Idle());
            Destroy(hud.gameObject, body.gameObject);
        }
    }

    [Fact]
    public void PunchLogListsTheLastChargedFistHitsNewestFirst()
    {
        // Built with Body, Hook and Weapon machines, because the fist swings run on Weapon.
        CharacterBody body = World.Body(World.LoaderIndex, true, new Vector3(3300f, 0f, 0f), "Body", "Hook", "Weapon");
        CharacterBody target = World.Target(new Vector3(3300f, 0f, 3f));
        HUD hud = Hud(body);
        ConfigEntry<int> count = null;
        try
        {
            Frame.Step(0.05f);
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            body.characterMotor.velocity = new Vector3(3f, 4f, 12f);
            var first = new BaseSwingChargedFist();
            weapon.SetState(first);
            // The first hit is recorded at the motor's 13 m/s with aim dot 12/13 = 0.92, the same
            // numbers as in the speed test.
            first.OnMeleeHitAuthority();
            // The second punch launches the body at 23.46 m/s along the aim; a slam hits before the fist.
            var second = new BaseSwingChargedFist { punchSpeed = 23.46f };
            weapon.SetState(second);
            body.characterMotor.isGrounded = true;
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetState(new GroundSlam());
            Frame.Step(0.05f);
            // Two hit callbacks from one swing make a single entry, which is why the log shows two
            // punches and not three. 23.46 m/s along the aim rounds to 23.5 with dot 1.00, and
            // only this entry, the one with the slam, carries the star.
            second.OnMeleeHitAuthority();
            second.OnMeleeHitAuthority();
            Frame.Step(0.05f);
            Assert.Equal("Punch\n23.5 m/s  1.00 *\n13.0 m/s  0.92", Shown(hud, "PunchRecord"));
            count = (ConfigEntry<int>)Host.Plugin.Config["Loader HUD", "HUD_PunchRecord_Count"];
            // Lowering HUD_PunchRecord_Count to 1 trims the list to the newest entry on the next
            // frame.
            count.Value = 1;
            Frame.Step(0.05f);
            Assert.Equal("Punch\n23.5 m/s  1.00 *", Shown(hud, "PunchRecord"));
        }
        finally
        {
            if (count != null)
            {
                // Puts back the count that the other tests expect.
                count.Value = 3;
            }

            Destroy(hud.gameObject, target.gameObject, body.gameObject);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VelocityArrowTurnsToTheScreenVelocityFadedBySpeedAndTintedByAim(bool withSprite)
    {
        var sprite = new Sprite();
        // Registers a sprite under a test address. A run that points IconAddress at an
        // unregistered address takes the colour-block arrow fallback instead.
        Resources.Add("test/loaderHudArrow", sprite);
        LoaderHudVelocityIcon.IconAddress = withSprite ? "test/loaderHudArrow" : "test/noArrow";
        CharacterBody body = World.Loader(true, new Vector3(3400f, 0f, 0f));
        HUD hud = Hud(body);
        var camera = new GameObject("Camera");
        try
        {
            // The camera looks along +x, so its right is -z and world up is screen up.
            camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            hud.cameraRigController = camera.AddComponent<CameraRigController>();
            hud.cameraRigController.sceneCam = camera.AddComponent<Camera>();
            // Aim dot = (0, 5, 5)/7.07 against (0, 0, 1) = 0.7071, and the red channel 0.2929 is 1
            // - 0.7071.
            body.characterMotor.velocity = new Vector3(0f, 5f, 5f);
            Frame.Step(0.05f);
            Transform arrow = Element(hud, "VelocityIcon").Find("VelocityIcon");
            Image icon = arrow.GetComponent<Image>();
            Image shaft = arrow.Find("Shaft").GetComponent<Image>();
            // The icon sprite when there is one, else the colour-block arrow.
            Assert.Equal((true, withSprite, !withSprite), (arrow.gameObject.activeSelf, icon.enabled && icon.sprite == sprite, shaft.enabled));
            // The heads close on the tip ahead of the shaft: the upper one slopes down to it, the lower one up.
            double Slope(string head) => Math.Sin(arrow.Find(head).localEulerAngles.z * Mathf.Deg2Rad);
            Assert.True(Slope("HeadUpper") < 0 && Slope("HeadLower") > 0);
            // Screen velocity (-5, 5): 135 degrees. 7.07 m/s: visibility 0.2866; aim dot 0.7071 gives (0.2929, 1, 0).
            Assert.Equal(135f, arrow.localEulerAngles.z, 0.01f);
            // The tint goes to whichever graphic is showing: the icon Image when there is a
            // sprite, the shaft otherwise.
            AssertColor(new Color(0.2929f, 1f, 0f, 0.2866f), withSprite ? icon.color : shaft.color);
            body.characterMotor.velocity = Vector3.zero;
            Frame.Step(0.05f);
            // At zero speed the arrow object is deactivated rather than faded to alpha 0.
            Assert.False(arrow.gameObject.activeSelf);
        }
        finally
        {
            // IconAddress is static, so it goes back to DefaultIconAddress for later HUDs.
            LoaderHudVelocityIcon.IconAddress = LoaderHudVelocityIcon.DefaultIconAddress;
            Destroy(hud.gameObject, camera, body.gameObject);
        }
    }

    [Fact]
    public void HookEnergyEstimatesTheSwingWhileTheHookIsStuck()
    {
        var ground = new GameObject("Ground") { layer = 11 };
        ground.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
        // The box's top sits at y = 0 (centre -0.5, half height 0.5), so the body starts 20 m
        // above the ground the height is measured to.
        ground.transform.position = new Vector3(3500f, -0.5f, 0f);
        CharacterBody body = World.Loader(true, new Vector3(3500f, 20f, 0f));
        HUD hud = Hud(body);
        GameObject hook = null;
        try
        {
            body.characterMotor.mass = 4f;
            // |(30, 0, 40)| = 50 m/s, the speed in the kinetic term.
            body.characterMotor.velocity = new Vector3(30f, 0f, 40f);
            hook = FireHook(body, new Vector3(0f, 0.6f, 0.8f), 0.15f);
            // While the hook is not yet stuck, the energy row stays hidden.
            Assert.Null(Shown(hud, "GrappleEnergy"));
            hook.GetComponent<ProjectileStickOnImpact>().stuck = true;
            Frame.Step(0.15f);
            // 1/2 x 4 x 50^2 + 4 x 100 (slam) x 12 (the 12 m rope caps the 20 m height) = 9800 J.
            Assert.Equal("Hook energy (exp.)\n9.8 kJ", Shown(hud, "GrappleEnergy"));
        }
        finally
        {
            NetworkServer.active = false;
            Destroy(hud.gameObject, hook, body.gameObject, ground);
        }
    }

    [Theory]
    [InlineData(false, 100f)]
    [InlineData(true, 0f)]
    public void OnlyALiveLoaderShowsAnyRow(bool loader, float health)
    {
        // The cases are a full-health Enforcer and a dead Loader (health 0); neither may show any
        // row.
        CharacterBody body = World.Body(loader ? World.LoaderIndex : World.EnforcerIndex, true, new Vector3(3600f, 0f, 0f), "Body", "Hook");
        body.healthComponent.health = health;
        body.characterMotor.velocity = new Vector3(0f, 0f, 10f);
        HUD hud = Hud(body);
        try
        {
            Frame.Step(0.05f);
            Assert.All(Keys, key => Assert.Null(Shown(hud, key)));
            // Reviving the body and switching its bodyIndex to Loader brings the rows back within
            // one frame, so the check runs on every update and not only when the HUD is built.
            body.healthComponent.health = 100f;
            body.bodyIndex = World.LoaderIndex;
            Frame.Step(0.05f);
            Assert.Equal("Speed\n10.0 m/s", Shown(hud, "SpeedText"));
        }
        finally
        {
            Destroy(hud.gameObject, body.gameObject);
        }
    }

    [Fact]
    public void ADisabledRowHidesAndShowsAgainWhenEnabled()
    {
        CharacterBody body = World.Loader(true, new Vector3(3700f, 0f, 0f));
        HUD hud = Hud(body);
        try
        {
            // Rows read their Enabled entry each frame, so toggling it takes effect on the next
            // step without rebuilding the HUD.
            PatchConfig.HudSpeedText.Enabled.Value = false;
            Frame.Step(0.05f);
            Assert.Null(Shown(hud, "SpeedText"));
            PatchConfig.HudSpeedText.Enabled.Value = true;
            Frame.Step(0.05f);
            Assert.Equal("Speed\n0.0 m/s", Shown(hud, "SpeedText"));
        }
        finally
        {
            PatchConfig.HudSpeedText.Enabled.Value = true;
            Destroy(hud.gameObject, body.gameObject);
        }
    }

    [Fact]
    public void ARowThatThrowsDisablesOnlyItself()
    {
        CharacterBody body = World.Loader(true, new Vector3(3800f, 0f, 0f));
        HUD hud = Hud(body);
        try
        {
            LoaderHudPunchRecord.PunchHitsProvider = _ => throw new InvalidOperationException("broken provider");
            // This step runs the row with the throwing provider, so the row trips here.
            Frame.Step(0.05f);
            // A working provider afterwards does not bring the row back: the tripped row stays
            // hidden while SpeedText keeps updating.
            LoaderHudPunchRecord.PunchHitsProvider = _ => [new PunchHit(1, 0d, double.NaN, 9d, 0d)];
            body.characterMotor.velocity = new Vector3(0f, 0f, 7f);
            Frame.Step(0.05f);
            Assert.False(Element(hud, "PunchRecord").gameObject.activeSelf);
            Assert.Null(Shown(hud, "PunchRecord"));
            Assert.Equal("Speed\n7.0 m/s", Shown(hud, "SpeedText"));
            // The trip is logged once under the row's name, together with the exception message.
            Assert.Contains(Host.Lines(), line => line.Contains("LoaderHudPunchRecord 已熔断") && line.Contains("broken provider"));
        }
        finally
        {
            // Clears the static provider so later tests are unaffected.
            LoaderHudPunchRecord.PunchHitsProvider = null;
            Destroy(hud.gameObject, body.gameObject);
        }
    }

    [Theory]
    [InlineData(true, "速度")]
    [InlineData(false, "Speed")]
    public void ChineseLabelsNeedAChineseGameAndAFontWithTheirGlyphs(bool cjkFont, string label)
    {
        CharacterBody body = World.Loader(true, new Vector3(3900f, 0f, 0f));
        HUD hud = Hud(body);
        try
        {
            Language.currentLanguageName = "zh-CN";
            // Chinese labels need both the zh-CN language and a default font holding every Zh
            // glyph in LabelTable. A font with only digits and unit characters keeps the English
            // label, and the "m/s" unit is the same either way.
            HGTextMeshProUGUI.defaultLanguageFont = new TMP_FontAsset(cjkFont ? string.Concat(LabelTable.All.Values.Select(text => text.Zh)) : "0123456789.ms/ ");
            Frame.Step(0.05f);
            Assert.Equal(label + "\n0.0 m/s", Shown(hud, "SpeedText"));
        }
        finally
        {
            Language.currentLanguageName = "en";
            HGTextMeshProUGUI.defaultLanguageFont = null;
            Destroy(hud.gameObject, body.gameObject);
        }
    }

    [Fact]
    public void ARowFollowsItsPlacementColourAndSizeSettingsWhileRunning()
    {
        CharacterBody body = World.Loader(true, new Vector3(4000f, 0f, 0f));
        HUD hud = Hud(body);
        LoaderHudConfig config = PatchConfig.HudSpeedText;
        try
        {
            Frame.Step(0.05f);
            config.AnchorX.Value = 0.25f;
            config.OffsetY.Value = 0.1f;
            config.Scale.Value = 2f;
            config.TextColor.Value = new Color(0f, 1f, 0f, 0.8f);
            config.Opacity.Value = 0.5f;
            config.BackgroundOpacity.Value = 1f;
            config.FontSize.Value = 30f;
            Host.Run(1f);
            var row = (RectTransform)Element(hud, "SpeedText");
            // Offsets are fractions of the 1920 x 1080 container: (0.11, 0.1) gives (211.2, 108).
            Assert.Equal(new Vector2(0.25f, 0.5f), row.anchorMin);
            // The anchor's x follows AnchorX, and its y stays at the centre.
            Assert.Equal(new Vector2(211.2f, 108f), row.anchoredPosition);
            Assert.Equal(new Vector3(2f, 2f, 1f), row.localScale);
            // Opacity scales the text alpha: 0.8 x 0.5 = 0.4. The background, set to full opacity,
            // also ends at alpha 0.4.
            Assert.Equal(new Color(0f, 1f, 0f, 0.4f), Text(hud, "SpeedText").color);
            Assert.Equal(new Color(0f, 0f, 0f, 0.4f), row.GetComponent<Image>().color);
            // FontSize 30 applies as given, because no fist is charging to grow it.
            Assert.Equal(30f, Text(hud, "SpeedText").fontSize, 0.06f);
        }
        finally
        {
            // Puts back the SpeedText settings that the other HUD tests assume.
            config.AnchorX.Value = 0.5f;
            config.OffsetY.Value = -0.06f;
            config.Scale.Value = 1f;
            config.TextColor.Value = new Color(1f, 0.94f, 0.85f, 1f);
            config.Opacity.Value = 1f;
            config.BackgroundOpacity.Value = 0.25f;
            config.FontSize.Value = 20f;
            Destroy(hud.gameObject, body.gameObject);
        }
    }
}
