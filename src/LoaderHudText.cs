/*
 * Renders one HUD readout as centred TextMeshPro text over an optional translucent black plate.
 * Bind must run first: it creates the stretched child text object and the Image, and reads the
 * initial font size. Each Render then hides on a disabled config or empty value. Otherwise it
 * applies placement and colour from config, eases the font size toward its target and rebuilds the
 * rich-text markup only when the readout differs. It also resizes the rect around the text at most
 * every 0.1 s.
 */
using System;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2LatencyMod;

public sealed class LoaderHudText : MonoBehaviour
{
    /// <summary>
    /// This is the rate passed to LoaderHudMath.DampToward when easing toward the target font size.
    /// </summary>
    private const float FontDampingRate = 12f;
    /// <summary>
    /// This is added on each side, so ResizeToContent grows the rect by twice this in both
    /// directions.
    /// </summary>
    private const float Padding = 4f;
    /// <summary>
    /// Every glyph gets a fixed 0.6em advance.
    /// </summary>
    private const string MonospaceTagOpen = "<mspace=0.6em>";

    private LoaderHudConfig config;
    private RectTransform rect;
    private HGTextMeshProUGUI text;
    private Image background;
    private float smoothedFontSize;

    // Appliers compare against these to skip work every frame the value did not change.
    private float appliedFontSize = -1f;
    /// <summary>
    /// NaN never equals anything, so the first Render always applies anchor, offsets and scale. The
    /// -1 font size plays the same role in fontSizeChanged.
    /// </summary>
    private Vector2 appliedAnchor = new(float.NaN, float.NaN);
    private Vector2 appliedParentSize = new(float.NaN, float.NaN);
    private float appliedOffsetX = float.NaN;
    private float appliedOffsetY = float.NaN;
    private float appliedScale = float.NaN;
    private Color appliedColor = new(0, 0, 0, 0);
    private Color appliedBackgroundColor = new(0, 0, 0, 0);
    private string lastContent;
    private string lastLabel;
    private string lastValue;
    private Color lastValueColor;
    private bool lastHasValueColor;
    private float resizeCountdown;
    private bool resizePending;
    private bool visible;

    internal void Bind(LoaderHudConfig hudConfig)
    {
        // A null config throws here, before any UI objects are created.
        config = hudConfig ?? throw new ArgumentNullException(nameof(hudConfig));
        rect = (RectTransform)transform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        // A zero delta makes each HUD element a zero-size point at its anchor fraction;
        // ResizeToContent wraps it around the text afterwards.
        rect.sizeDelta = Vector2.zero;

        // The child fills this rect through full-stretch anchors and zero offsets, so resizing the
        // parent resizes the text area.
        var textObject = new GameObject("Text", typeof(RectTransform));
        var textRect = (RectTransform)textObject.transform;
        textRect.SetParent(transform, false);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        text = textObject.AddComponent<HGTextMeshProUGUI>();
        // If the language default leaves no font, TextMeshPro's global default font asset is used.
        text.useLanguageDefaultFont = true;
        if (text.font == null && TMP_Settings.defaultFontAsset != null)
        {
            text.font = TMP_Settings.defaultFontAsset;
        }

        text.raycastTarget = false;
        text.richText = true;
        text.enableWordWrapping = false;
        text.alignment = TextAlignmentOptions.Center;
        text.outlineColor = new Color32(0, 0, 0, 180);
        text.outlineWidth = 0.1f;
        text.fontSize = config.FontSize.Value;
        // Text and plate start hidden. Show enables the text on the first visible Render, and
        // ApplyColor decides the plate.
        text.enabled = false;
        smoothedFontSize = config.FontSize.Value;

        background = gameObject.AddComponent<Image>();
        background.raycastTarget = false;
        background.enabled = false;
    }

    internal void Render(LoaderHudReadout readout, float deltaSeconds)
    {
        if (config == null || !config.Enabled.Value || string.IsNullOrEmpty(readout.Value))
        {
            Hide();
            return;
        }

        Show();
        ApplyPlacement();
        ApplyColor();

        // Example: a config size of 20 and a scale of 1.2 give a target of 24, which
        // smoothedFontSize approaches over several frames.
        float targetFontSize = config.FontSize.Value * readout.FontSizeScale;
        smoothedFontSize = (float)LoaderHudMath.DampToward(
            smoothedFontSize,
            targetFontSize,
            FontDampingRate,
            deltaSeconds);
        // The 0.05 threshold stops the small tail of the easing from rewriting the TextMeshPro
        // size on every frame.
        bool fontSizeChanged = appliedFontSize < 0f || Mathf.Abs(smoothedFontSize - appliedFontSize) > 0.05f;
        if (fontSizeChanged)
        {
            appliedFontSize = smoothedFontSize;
            text.fontSize = smoothedFontSize;
        }

        // Skip the per-frame tag rebuild; a changed fill still reaches the resize bookkeeping.
        bool readoutChanged =
            !ReferenceEquals(readout.Value, lastValue)
            || !string.Equals(readout.Label, lastLabel, StringComparison.Ordinal)
            || readout.HasValueColor != lastHasValueColor
            || (readout.HasValueColor && readout.ValueColor != lastValueColor);
        // An equal but newly allocated value string still runs BuildContent. Because the markup
        // matches lastContent, the text and resize are left alone.
        bool contentChanged = false;
        if (readoutChanged)
        {
            lastValue = readout.Value;
            lastLabel = readout.Label;
            lastHasValueColor = readout.HasValueColor;
            lastValueColor = readout.ValueColor;
            string content = BuildContent(readout);
            contentChanged = !string.Equals(content, lastContent, StringComparison.Ordinal);
            if (contentChanged)
            {
                lastContent = content;
                text.text = content;
            }
        }

        if (fontSizeChanged || contentChanged)
        {
            resizePending = true;
        }

        // The countdown keeps falling while idle. A change after a quiet spell resizes at once,
        // and follow-up changes wait up to 0.1 s.
        resizeCountdown -= deltaSeconds;
        if (resizePending && resizeCountdown <= 0f)
        {
            ResizeToContent();
            resizePending = false;
            resizeCountdown = 0.1f;
        }
    }

    /// <summary>
    /// The last* caches survive hiding, so showing the same readout again does not rewrite the
    /// text.
    /// </summary>
    internal void Hide()
    {
        visible = false;
        if (text != null)
        {
            text.enabled = false;
        }

        if (background != null)
        {
            background.enabled = false;
        }
    }

    private void Show()
    {
        if (visible)
        {
            return;
        }

        visible = true;
        text.enabled = true;
    }

    private void ApplyPlacement()
    {
        // Without a RectTransform parent, anchor, position and scale are all left as they are.
        RectTransform parent = transform.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        var anchor = new Vector2(config.AnchorX.Value, config.AnchorY.Value);
        if (anchor != appliedAnchor)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            appliedAnchor = anchor;
        }

        Vector2 parentSize = parent.rect.size;
        float offsetX = config.OffsetX.Value;
        float offsetY = config.OffsetY.Value;
        if (parentSize != appliedParentSize || offsetX != appliedOffsetX || offsetY != appliedOffsetY)
        {
            // A 1:1-pixel parent makes the helper's UI-unit scale a no-op.
            Vec2 position = LoaderHudMath.AnchorPixelOffset(
                offsetX,
                offsetY,
                parentSize.x,
                parentSize.y,
                1d);
            rect.anchoredPosition = new Vector2((float)position.X, (float)position.Y);
            appliedParentSize = parentSize;
            appliedOffsetX = offsetX;
            appliedOffsetY = offsetY;
        }

        float scale = config.Scale.Value;
        if (scale != appliedScale)
        {
            appliedScale = scale;
            rect.localScale = new Vector3(scale, scale, 1f);
        }
    }

    private void ApplyColor()
    {
        Color color = config.TextColor.Value;
        // Example: a colour alpha of 0.8 with opacity 0.5 gives 0.4.
        float alpha = Mathf.Clamp01(color.a * config.Opacity.Value);
        var target = new Color(color.r, color.g, color.b, alpha);
        if (target != appliedColor)
        {
            appliedColor = target;
            text.color = target;
        }

        // The plate fades with the text and disables once it is nearly transparent.
        float backgroundAlpha = Mathf.Clamp01(config.BackgroundOpacity.Value * alpha);
        // With a background opacity of 0.5 and a text alpha of 0.4, the plate alpha is 0.2, so the
        // plate shows.
        bool plateShown = backgroundAlpha > 0.001f;
        background.enabled = plateShown;
        var backgroundColor = new Color(0f, 0f, 0f, backgroundAlpha);
        if (plateShown && backgroundColor != appliedBackgroundColor)
        {
            appliedBackgroundColor = backgroundColor;
            background.color = backgroundColor;
        }
    }

    private string BuildContent(LoaderHudReadout readout)
    {
        // The number (or ETA clock) whose changes must not reflow the row.
        string value = MonospaceTagOpen + readout.Value + "</mspace>";
        if (readout.HasValueColor)
        {
            // The colour is written as RRGGBBAA hex, so the readout colour's alpha also reaches
            // the tag.
            value = "<color=#" + ColorUtility.ToHtmlStringRGBA(readout.ValueColor) + ">" + value + "</color>";
        }

        if (string.IsNullOrEmpty(readout.Label))
        {
            return value;
        }

        // A small, translucent label on its own line above the value.
        return "<size=60%><alpha=#AA>" + readout.Label + "</alpha></size>\n" + value;
    }

    private void ResizeToContent()
    {
        // Forcing the mesh update makes the preferred sizes reflect the text and font just
        // assigned. For example, a width of 57.3 becomes ceil(57.3 + 8) = 66.
        text.ForceMeshUpdate();
        rect.sizeDelta = new Vector2(
            Mathf.Ceil(text.preferredWidth + (2f * Padding)),
            Mathf.Ceil(text.preferredHeight + (2f * Padding)));
    }
}
