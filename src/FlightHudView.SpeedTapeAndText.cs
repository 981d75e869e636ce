using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    private static readonly Color StatusTextColor = Color.white;
#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private static readonly Color OutcomeTextColor = new(1f, 0.84f, 0.62f);
#endif
    private static readonly System.Numerics.Vector3[][] CapsuleWire = BuildCapsuleWire();
#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private static readonly System.Numerics.Vector3[][] ContactCross =
    [
        [new(-0.07f, 0, 0), new(0.07f, 0, 0)],
        [new(0, -0.07f, 0), new(0, 0.07f, 0)],
        [new(0, 0, -0.07f), new(0, 0, 0.07f)],
    ];
#endif

    private void DrawSpeedTape(
        System.Numerics.Vector3 offset,
        double? speedMps)
    {
        // The panel is built on first use and kept for later frames.
        SpeedTapePanel panel = speedTape ?? (speedTape = CreateSpeedTape());

        // The position is set before the unchanged-speed check, so a new offset still applies when
        // the speed is the same.
        panel.Root.localPosition = ToUnity(offset);

        // Nullable equality: two nulls also count as unchanged, so a missing speed is drawn only
        // once.
        if (panel.ShownSpeed == speedMps)
            return;
        panel.ShownSpeed = speedMps;

        DrawSpeedReadout(panel.Readout, FighterSpeedTape.FormatIndex(speedMps));
        // Index of the next free label. Only major ticks take one, in tick order.
        int nextLabel = 0;
        for (int i = 0; i < panel.Ticks.Length; i++)
        {
            var nominal = speedMps is { } current
                ? FighterSpeedTape.GetTick(current, i, speedTapeStyle.MetresPerTick)
                : null;
            var tick = panel.Ticks[i];
            // A null speed or a null tick result hides the tick.
            tick.Enabled = nominal is not null;
            if (nominal is not { } value)
                continue;
            tick.Transform.localPosition = new Vector3(0, value.Y, 0);
            tick.SetPosition(0, Vector3.left *
                (value.Major ? MajorTickWidth : MinorTickWidth));
            if (value.Major)
            {
                var label = panel.Labels[nextLabel++];
                // Labels sit left of the tick, pushed out by half the outline stroke, and slightly
                // toward the viewer (z -0.002) so they draw in front of the lines.
                label.transform.localPosition = new Vector3(
                    -0.067f - speedTapeStyle.OutlinedStrokeWidth / 2,
                    value.Y, -0.002f);
                SetTapeText(label, FighterSpeedTape.FormatTick(value.SpeedMps));
                if (!label.gameObject.activeSelf)
                    label.gameObject.SetActive(true);
            }
        }
        // Labels not claimed by a major tick this frame are hidden.
        for (; nextLabel < panel.Labels.Length; nextLabel++)
            panel.Labels[nextLabel].gameObject.SetActive(false);
    }

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private SpeedTapePanel CreateSpeedTape()
    {
        Transform root = Child(instrumentAnchor, "Speed tape").transform;
        // Created by the first tape line and then shared by every line on this tape.
        Material? lineColor = null;

        HudLine[] ticks = [];
        TextMeshPro[] tickLabels = [];
        if (speedTapeStyle.ShowScale)
        {
            float half = speedTapeStyle.HalfLength;
            TapeLine("Upper scale cap",
                [new Vector3(-0.016f, half, 0), new Vector3(0, half, 0)]);
            TapeLine("Lower scale cap",
                [new Vector3(-0.016f, -half, 0), new Vector3(0, -half, 0)]);
            if (speedTapeStyle.DrawScaleLine)
                TapeLine("Vertical scale line",
                    [new Vector3(0, half, 0), new Vector3(0, -half, 0)]);

            ticks = new HudLine[13];
            for (int i = 0; i < ticks.Length; i++)
            {
                ticks[i] = TapeLine("Speed tick",
                    [Vector3.left * MinorTickWidth, Vector3.zero]);
                ticks[i].Enabled = false;
            }
            tickLabels = new TextMeshPro[3];
            for (int i = 0; i < tickLabels.Length; i++)
            {
                tickLabels[i] = TapeLabel("Speed tick value", 3.4f,
                    speedTapeStyle.TickFontSize, TextAlignmentOptions.Right);
                tickLabels[i].gameObject.SetActive(false);
            }
        }

        HudLine? box = null;
        if (speedTapeStyle.ShowBox)
        {
            // Starts with no points; the four corners are set by SizeSpeedReadout.
            box = TapeLine("Speed readout box", []);
            box.PositionCount = 4;
            box.Loop = true;
        }

        var value = TapeLabel("Current speed", 4.9f,
            speedTapeStyle.ValueFontSize, TextAlignmentOptions.Right);
        var unit = TapeLabel("Speed unit", 4.9f,
            speedTapeStyle.UnitFontSize, TextAlignmentOptions.Left);
        var readout = new SpeedReadout(box, value, unit,
            MeasureCompactSpeedValue(value), MeasureTapeText(unit, "m/s"));
        // The box is first sized to the compact value, and its left edge is where the connector
        // ends.
        float left = SizeSpeedReadout(readout, readout.CompactValueSize);

        if (speedTapeStyle.DrawConnector)
            TapeLine("Speed index connector",
                [Vector3.zero, new Vector3(left, 0, 0)]);

        // Clear fields leave the panel sized to the compact equal-width value.
        value.text = FighterSpeedTape.FormatIndex(null);
        unit.text = "m/s";
        return new SpeedTapePanel(root, ticks, tickLabels, readout);

        HudLine TapeLine(string name, Vector3[] points) =>
            Line(root, name,
                lineColor ??= ColorMaterial(hitbox.shader, ToColor(speedTapeStyle.LineColor)),
                speedTapeStyle.LineThicknessMeters,
                speedTapeStyle.LineOutlineThicknessMeters,
                DrawOrder.InstrumentLines, points);

        TextMeshPro TapeLabel(string name, float width, float fontSize,
            TextAlignmentOptions alignment)
        {
            var label = CreateHudLabel(root, name, new Vector2(width, 2),
                alignment, fontSize, speedTapeStyle.TextOutlineWidth,
                speedTapeStyle.SmallestFontSize);
            label.color = ToColor(speedTapeStyle.TextColor);
            label.enableWordWrapping = false;
            return label;
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private void DrawSpeedReadout(SpeedReadout readout, string text)
    {
        if (readout.Value.text == text)
            return;
        // Text of four characters or fewer keeps the compact size. Only longer text is measured,
        // and it can only widen the box.
        Vector2 measured = readout.CompactValueSize;
        if (text.Length > 4)
            measured = Vector2.Max(measured, MeasureTapeText(readout.Value, text));
        // Relayout happens only when the size actually changes.
        if (measured != readout.ValueSize)
            SizeSpeedReadout(readout, measured);
        readout.Value.text = text;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private float SizeSpeedReadout(SpeedReadout readout, Vector2 valueSize)
    {
        readout.ValueSize = valueSize;
        var layout = FighterSpeedTape.FitReadout(
            new System.Numerics.Vector2(valueSize.x, valueSize.y),
            new System.Numerics.Vector2(readout.UnitSize.x, readout.UnitSize.y),
            speedTapeStyle.OutlinedStrokeWidth);
        if (readout.Border is { } border)
        {
            border.SetPosition(0, new Vector3(layout.Left, layout.HalfHeight, 0));
            border.SetPosition(1, new Vector3(layout.Right, layout.HalfHeight, 0));
            border.SetPosition(2, new Vector3(layout.Right, -layout.HalfHeight, 0));
            border.SetPosition(3, new Vector3(layout.Left, -layout.HalfHeight, 0));
        }
        PlaceReadoutLabel(readout.Value, valueSize, layout.ValueX);
        PlaceReadoutLabel(readout.Unit, readout.UnitSize, layout.UnitX);
        return layout.Left;
    }
#endif

    /// <summary>
    /// Alpha is always opaque.
    /// </summary>
    private static Color32 ToColor(HudRgb rgb) => new(rgb.R, rgb.G, rgb.B, 255);

    private static Vector2 MeasureCompactSpeedValue(TextMeshPro label)
    {
        // This is not a reservation for every possible string. Digit-equal
        // fields remain one width; the optional separator is a fallback, and a
        // longer forced value overrides the panel only while that value is set.
        Vector2 digit = Vector2.zero;
        foreach (char value in "0123456789")
            digit = Vector2.Max(digit, MeasureTapeText(label, value.ToString()));
        Vector2 fractional = MeasureTapeText(label, ".");
        // Three widest digits plus a separator. For example, a 0.02 digit and a 0.01 dot give 0.07
        // wide.
        Vector2 fitting = new(3 * digit.x + fractional.x,
            Mathf.Max(digit.y, fractional.y));
        return Vector2.Max(fitting, MeasureTapeText(
            label, FighterSpeedTape.FormatIndex(null)));
    }

    private static Vector2 MeasureTapeText(TextMeshPro label, string value) =>
        label.GetPreferredValues(value) * label.transform.localScale.x;

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private static void PlaceReadoutLabel(TextMeshPro label, Vector2 size, float centreX)
    {
        // Dividing by the scale turns the metre size back into the label's own units.
        label.rectTransform.sizeDelta = size / label.transform.localScale.x;
        label.transform.localPosition = new Vector3(centreX, 0, -0.002f);
    }
#endif

    private static void SetTapeText(TextMeshPro label, string value)
    {
        if (label.text != value)
            label.text = value;
    }

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private TextMeshPro CreateHudLabel(Transform parent, string name, Vector2 size,
        TextAlignmentOptions alignment, float fontSize, float outlineWidth,
        float? smallestOutlineFontSize = null)
    {
        var text = Child(parent, name).AddComponent<TextMeshPro>();
        // Every label is scaled uniformly by 0.024. The measurements above depend on this
        // uniform scale.
        text.transform.localScale = Vector3.one * 0.024f;
        text.rectTransform.sizeDelta = size;
        // Top pivot keeps the “N” row in place however tall the string is.
        text.rectTransform.pivot = new Vector2(0.5f,
            alignment == TextAlignmentOptions.Top ? 1 : 0.5f);
        // The font is looked up once. If it is not found, the label's default font is cached
        // instead.
        hudFont ??= Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .FirstOrDefault(font => font.name == LeaderboardFontName)
            ?? text.font;
        text.font = hudFont;
        text.fontSize = fontSize;

        Material source = hudFont.material;
        float weight = Mathf.Max(source.GetFloat("_WeightNormal"),
            source.GetFloat("_WeightBold")) / 4;
        float referenceFontSize = smallestOutlineFontSize ?? fontSize;
        float shaderWidth = HudTextOutline.ShaderWidth(
            outlineWidth, fontSize, weight, referenceFontSize);
        // Labels with the same shader width share one material.
        if (!hudTextMaterials.TryGetValue(shaderWidth, out Material material))
        {
            material = CreateHudTextMaterial(source, shaderWidth);
            hudTextMaterials.Add(shaderWidth, material);
        }
        text.fontSharedMaterial = material;

        text.alignment = alignment;
        text.richText = false;
        text.text = string.Empty;
        text.color = Color.white;
        text.UpdateMeshPadding();
        ConfigureTextRenderer(text.GetComponent<MeshRenderer>(),
            21);
        float backingRadius = HudTextOutline.BackingRadiusMeters(
            outlineWidth, referenceFontSize);
        // A backing is added only for a positive radius.
        if (backingRadius > 0)
            AddTextBacking(text, source, backingRadius);
        return text;
    }
#endif

    private void AddTextBacking(
        TextMeshPro text,
        Material fontMaterial,
        float radiusMeters)
    {
        // A single black, outline-free backing material is shared by every backed label.
        if (hudTextBackingMaterial is null)
        {
            // For this little text the border comes from copies moved around
            // each glyph, not from the embedded texture band.
            hudTextBackingMaterial = CreateHudTextMaterial(fontMaterial, 0);
            hudTextBackingMaterial.SetColor("_FaceColor", Color.black);
            hudTextBackingMaterial.DisableKeyword("OUTLINE_ON");
        }
        // The copies share the text's mesh, so they follow later text changes without more work.
        Mesh mesh = text.mesh;
        // The radius is converted into label units so the copies can be offset in local space.
        float radius = radiusMeters / text.transform.localScale.x;
        const int copies = 8;
        for (int i = 0; i < copies; i++)
        {
            // The eight copies are spaced 45° apart around the glyphs.
            float angle = i * (2 * Mathf.PI / copies);
            GameObject copy = Child(text.transform, "Text outline backing");
            copy.transform.localPosition = new Vector3(
                Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0);
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = hudTextBackingMaterial;
            // One sorting step lower, so the backing draws behind the text.
            ConfigureTextRenderer(renderer, 20);
        }
    }

    private static void ConfigureTextRenderer(MeshRenderer renderer, int order)
    {
        renderer.sortingOrder = order;
        renderer.allowOcclusionWhenDynamic = false;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

#if REPEATED_COPY // built from FlightHudView.SlipBallAndSpeedTape.cs
    private Material CreateHudTextMaterial(Material fontMaterial,
        float outlineWidth)
    {
        Material material = new(fontMaterial);
        // Tracked in materials alongside the other created materials.
        materials.Add(material);
        if (Shader.Find("TextMeshPro/Mobile/Distance Field") is { } shader)
            material.shader = shader;
        // ZTest Always together with queue 4000 draws the HUD text over scene geometry.
        material.SetFloat("unity_GUIZTestMode",
            (float)UnityEngine.Rendering.CompareFunction.Always);
        material.renderQueue = 4000;
        material.SetColor("_FaceColor", Color.white);
        material.SetColor("_OutlineColor", Color.black);
        // Dilate and outline use the same width, so a zero width gives plain glyphs.
        material.SetFloat("_FaceDilate", outlineWidth);
        material.SetFloat("_OutlineWidth", outlineWidth);
        material.SetFloat("_OutlineSoftness", 0);
        material.SetFloat("_Sharpness", 1);
        material.SetFloat("_PerspectiveFilter", 0);
        material.DisableKeyword("UNDERLAY_ON");
        material.DisableKeyword("UNDERLAY_INNER");
        material.EnableKeyword("OUTLINE_ON");
        return material;
    }
#endif

    private void DrawXzLocation(System.Numerics.Vector3 offset, (float? X, float? Z) location)
    {
        // The offset is applied only when the label is created. Later calls ignore it.
        if (xzLocationLabel is null)
        {
            xzLocationLabel = CreateHudLabel(instrumentAnchor, "X/Z location",
                new Vector2(12, 6), TextAlignmentOptions.Center,
                xzLocationStyle.ValueFontSize, xzLocationStyle.TextOutlineWidth);
            xzLocationLabel.transform.localPosition = ToUnity(offset);
            xzLocationLabel.color = ToColor(xzLocationStyle.TextColor);
            xzLocationLabel.enableWordWrapping = false;
        }
        else if (shownXzLocation == location)
            return;
        shownXzLocation = location;

        var text = $"X {HudSignedDecimal.Format(location.X)} m\n" +
            $"Z {HudSignedDecimal.Format(location.Z)} m";
        if (xzLocationLabel.text != text)
            xzLocationLabel.text = text;
    }

    private sealed record BreakOutline(Transform Root)
    {
        public List<HudLine> Edges { get; } = new();
        public HudPlayerBreakContact Contact { get; set; }
        public Material? Color { get; set; }
    }

#if REPEATED_COPY // built from FlightHudView.HorizonHelpersAndRecords.cs
    private sealed record Arrow(Transform Root, HudLine Shaft, HudLine Head, HudLine Badge);
#endif
}
