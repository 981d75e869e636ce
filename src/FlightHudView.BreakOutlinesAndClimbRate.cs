using HarmonyLib;

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppTMPro;

using MelonLoader;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    private readonly GameObject root;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<Material> materials = [];
#endif
    private readonly Transform anchor;
    private readonly Transform physicsRoot;
    private readonly bool showPhysicsHud;
    private readonly Transform instrumentAnchor;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material lineOutline;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material hitWarningOutline;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material hitbox;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material[] structureMaterials;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material[] dimStructureMaterials;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<StructureKey, int> structureColors = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly HashSet<StructureKey> displayedStructures = [];
#endif
    private readonly bool perStructureImpulseAtContact;
    private readonly bool showStructureVelocity;
    private readonly Arrow totalArrow;
    private readonly Arrow gravityArrow;
    private readonly Arrow[] branches = [];
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<Arrow> velocityArrows = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<Arrow> breakVelocityArrows = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<BreakOutline> breakOutlines = [];
#endif
#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    private readonly Dictionary<int, AnimationCurve> breakDashCurves = [];
#endif
    private readonly Arrow playerVelocityArrow;
    private readonly bool showNormalSpeed;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<Arrow> normalSpeedArrows = [];
#endif
    private readonly bool showVelocityOnBreak;
    private readonly bool showNormalSpeedOnBreak;
    private readonly List<Marker> liveMarkers = [];
    private readonly List<Marker> lossMarkers = [];
    private readonly TextMeshPro status;
    private readonly HudPanelStyle physicsStyle;
    private readonly HudPanelStyle ironBootsStyle;
    private Quaternion viewYaw = Quaternion.identity;
    private bool hasViewYaw;
#if REPEATED_COPY // built from FlightHudView.ColorsAndHelpers.cs
    private const float FullArrowImpulse = 40f;
#endif
    private const float MinimumArrowImpulse = 0.4f;
    private const float MinimumArrowSpeed = 0.1f;
    private const float VelocityArrowSeconds = 0.15f;
    private const int LiveBranchLimit = 2;
    private const int LossDashes = 6;
    private const float HudPlaneMeters = 0.84f;
    private const float HudReticleScale = 0.4f;
    private const float HudReticleGapMeters = 0.025f;
    private const float InactiveWireframeBrightness = 0.9f;
    private readonly bool showFlightPath;
    private readonly FlightPathStyle flightPathStyle;
    private readonly bool showHeld;
    private readonly HeldStructureStyle heldStyle;
    private Transform flightPathMarker;
    private HudLine flightPathLine;
    private bool flightPathShown;
    private readonly List<HudLine> heldMarkers = [];
    private readonly List<HudLine> heldPaths = [];
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<StructureKey, bool> heldShown = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<StructureKey> heldStale = [];
#endif
    private readonly System.Numerics.Vector3[] pathOffsets = new System.Numerics.Vector3[24];
    private readonly System.Numerics.Vector3[] scenePlayerOffsets = new System.Numerics.Vector3[24];
    private readonly Dictionary<StructureKey, System.Numerics.Vector3[]> sceneStructureOffsets = [];
    private bool scenePlayerValid;
    private PathOutputs sceneOutputs;
    private PathOutputs sceneWarningOutputs;
    private const float WarningSeconds = 0.4f;
    private const int WarningSamples = 21;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<ProjectionBody> sceneBodies = [];
#endif
    private float sceneSeconds;
    private System.Numerics.Vector3 sceneCenter;
    private const float ImpactLookAheadSeconds = 0.5f;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<float> sceneHorizons = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<SceneImpact?> sceneImpacts = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<HudHeldStructure?> sceneItems = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<StructureKey, float> sceneStructureHorizon = [];
#endif
    private readonly List<PathStructure2> sceneRunBodies = [];
    private readonly List<PathStructure2> warningRunBodies = [];
    private const int CapsuleCapSteps = 16;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<BoxWidget> boxes = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<MeshWidget> meshes = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<PlayerWidget> playerColliders = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly HashSet<int> drawnPlayerColliders = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<int, HudPairGeometry> retainedPlayerColliders = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly HashSet<int> drawnStructureColliders = [];
#endif
    private const float HeadingRadius = 0.84f;
    private const float HeadingHeight = 0.15f;
    private const float MajorHeadingTickHeight = 0.026f;
    private const float HeadingLabelGap = 0.006f;
    private const int HeadingTickInterval = 5;
    private const int HeadingNumberInterval = 15;
    private readonly bool showHeadingTape;
    private readonly HeadingTapeStyle headingStyle;
    private float? headingBearing;
    private HeadingPanel headingPanel;
    private IronBootsPanel ironBootsPanel;
    private IronBootsApproach shownIronBoots;
    private IronBootsDiagram shownDiagram;
    private const int CapsuleWireSteps = 10;
    private const float ContactCrossMeters = 0.07f;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<WireGhost> ghosts = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<Material, Material> projectionMaterials = [];
#endif
    private Material projectionOutline;
    private Material projectionWarningOutline;
    private const string LeaderboardFontName = "RUMBLE Text Material";
    private const float MinorTickWidth = 0.011f;
    private const float MajorTickWidth = 0.024f;
    private readonly System.Numerics.Vector3? speedTapeOffset;
    private readonly SpeedTapeStyle speedTapeStyle;
    private SpeedTapePanel speedTape;
    private TMP_FontAsset hudFont;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<float, Material> hudTextMaterials = [];
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private Material hudTextBackingMaterial;
#endif
    private readonly System.Numerics.Vector3? climbRateOffset;
    private readonly ClimbRateStyle climbRateStyle;
    private TextMeshPro climbRateValue;
    private TextMeshPro climbRateUnit;
    private Vector2 climbRateUnitSize;
    private float? shownClimbRate;
    private readonly System.Numerics.Vector3? xzLocationOffset;
    private readonly XzLocationStyle xzLocationStyle;
    private TextMeshPro xzLocationLabel;
#if REPEATED_COPY // built from FlightHudView.cs
    private (float? X, float? Z) shownXzLocation;
#endif

    /// <summary>
    /// Reuses one pooled outline per break that has a player contact with a box or mesh placement,
    /// and hides the unused rest, so none are destroyed when the number of breaks shrinks.
    /// </summary>
    private void DrawBreakOutlines(HudBreak[] breaks, Quaternion bodyToView)
    {
        int used = 0;
        foreach (var structureBreak in breaks)
        {
            // Breaks with no contact placement, or one with neither a box nor a mesh, have nothing
            // to outline and take no pooled slot.
            if (structureBreak.PlayerContact is not { Placement: { } placement } ||
                placement.Box is null && placement.Mesh is null)
            {
                continue;
            }

            // The pool only grows by one at a time because used never runs more than one past the
            // current count.
            if (used == breakOutlines.Count)
            {
                breakOutlines.Add(
                    new BreakOutline(
                        Child(physicsRoot, "Broken structure outline").transform));
            }
            DrawBreakOutline(
                breakOutlines[used++],
                structureBreak.PlayerContact,
                placement,
                StructureMaterial(structureBreak.Key),
                bodyToView);
        }
        // Outlines left over from a frame with more breaks stay pooled but hidden.
        for (var index = used; index < breakOutlines.Count; index++)
        {
            breakOutlines[index].Root.gameObject.SetActive(false);
        }
    }

    private void DrawBreakOutline(
        BreakOutline widget,
        HudPlayerBreakContact contact,
        HudContactPlacement placement,
        Material color,
        Quaternion bodyToView)
    {
        var outline = widget.Root;
        var breakEdges = widget.Edges;
        // The rotation follows the body yaw every frame, while the edges below are rebuilt only
        // when the contact or colour changes.
        outline.localRotation = LossRotation(placement, bodyToView);
        if (widget.Contact != contact || widget.Color != color)
        {
            widget.Contact = contact;
            widget.Color = color;
            // Drawn once for this contact's outline, then these persist with
            // it until the contact or its colour changes.
            HudMeshPreview mesh;
            int used = 0;
            void DrawEdge(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
            {
                var start = ToUnity(placement.Offset(from));
                var end = ToUnity(placement.Offset(to));
                var length = (end - start).magnitude;
                // Skips zero-length, sub-0.1 mm or non-finite edges so no line gets a degenerate
                // or NaN direction.
                if (!float.IsFinite(length) || length <= 0.0001f)
                {
                    return;
                }

                HudLine edge;
                // Edge lines are pooled per outline; a new one is created only when this contact
                // needs more edges than were ever drawn.
                if (used == breakEdges.Count)
                {
                    edge = Line(
                        outline,
                        "Dashed structure edge",
                        color,
                        0.0017f,
                        DrawOrder.Wireframe,
                        []);
                    edge.CapVertices = 0;
                    breakEdges.Add(edge);
                }
                edge = breakEdges[used++];
                edge.Material = color;
                // Each dash cycle spans four segments of about 18 mm of edge, with the cycle count
                // clamped to 1..24. For example, a 0.05 m edge gives ceil(2.78) = 3 cycles, so 12
                // steps and 13 positions; an edge over 0.432 m is capped at 96 steps.
                var steps = 4 * Mathf.Clamp(Mathf.CeilToInt(length / 0.018f), 1, 24);
                edge.PositionCount = steps + 1;
                for (var index = 0; index <= steps; index++)
                {
                    edge.SetPosition(index, Vector3.Lerp(start, end, index / (float)steps));
                }

                // Width curves depend only on the step count, which is at most 24 distinct values,
                // so each curve is built once and shared across edges.
                if (!breakDashCurves.TryGetValue(steps, out var curve))
                {
                    var keys = new Keyframe[steps + 1];
                    for (var index = 0; index <= steps; index++)
                    {
                        // Within every group of four points only the 2nd and 3rd have full width,
                        // so each cycle draws one dash with gaps on both sides.
                        keys[index] = new Keyframe(
                            index / (float)steps,
                            index % 4 is 1 or 2 ? 1f : 0f);
                    }

                    breakDashCurves[steps] = curve = new AnimationCurve(keys);
                }
                edge.SetWidthCurve(curve);
                edge.Enabled = true;
            }

            // Reads the captured mesh, so it may only be called after mesh is assigned below.
            System.Numerics.Vector3 MeshPoint(Vec3 local) =>
                mesh.Center + mesh.Offsets.Point(FlightContactPatches.Vector(local));

            // A placement may carry both a box and a mesh, and both are outlined when present.
            if (placement.Box is { } box)
            {
                foreach (var (from, to) in FlightBoxPreview.Edges)
                {
                    DrawEdge(box.Corners[from], box.Corners[to]);
                }
            }
            mesh = placement.Mesh;
            if (mesh is not null)
            {
                // Explicit mesh edges take priority; sections are only used when there are no
                // edges.
                if (mesh.Edges is { } edges)
                {
                    foreach (var edge in edges)
                    {
                        DrawEdge(MeshPoint(edge.Start), MeshPoint(edge.End));
                    }
                }
                else if (mesh.Sections is { } sections)
                {
                    foreach (var section in sections)
                    {
                        // Each section is drawn as an open polyline, so its last point is not
                        // joined back to its first.
                        for (var index = 1; index < section.Length; index++)
                        {
                            DrawEdge(MeshPoint(section[index - 1]), MeshPoint(section[index]));
                        }
                    }
                }
            }
            // Edges beyond what this contact needed are disabled rather than removed, keeping the
            // pool for later contacts.
            for (var index = used; index < breakEdges.Count; index++)
            {
                breakEdges[index].Enabled = false;
            }
        }

        // Activation is checked first so an already visible outline gets no repeated SetActive
        // call each frame.
        if (!outline.gameObject.activeSelf)
        {
            outline.gameObject.SetActive(true);
        }
    }

    private void DrawClimbRate(
        System.Numerics.Vector3 offset,
        float? metresPerSecond)
    {
        // The label is created lazily on first draw, showing the text for a missing rate. With
        // shownClimbRate reset to null, a first call with no rate then returns early because that
        // text is already set.
        if (climbRateValue is null)
        {
            climbRateValue = CreateClimbRate(offset);
            shownClimbRate = null;
            SetClimbRateText(FighterClimbRate.Format(null));
        }

        // Unchanged rates skip formatting and measuring entirely.
        if (shownClimbRate == metresPerSecond)
        {
            return;
        }
        shownClimbRate = metresPerSecond;

        var text = FighterClimbRate.Format(metresPerSecond);
        // Different rates can format to the same text, and the text and relayout are only
        // reapplied when the string differs.
        if (climbRateValue.text != text)
        {
            SetClimbRateText(text);
        }
    }

    private TextMeshPro CreateClimbRate(System.Numerics.Vector3 offset)
    {
        var panel = Child(instrumentAnchor, "Climb/sink rate").transform;
        panel.localPosition = ToUnity(offset);

        // When a caption or unit label exists, every label gets the smaller of the two font sizes
        // as a shared size, so the panel's labels agree.
        var smallestSize = climbRateStyle.ShowCaption || climbRateStyle.ShowUnits
            ? MathF.Min(climbRateStyle.ValueFontSize, climbRateStyle.UnitFontSize)
            : climbRateStyle.ValueFontSize;
        TextMeshPro Label(string name, float fontSize)
        {
            var label = CreateHudLabel(
                panel,
                name,
                new Vector2(8f, 2f),
                TextAlignmentOptions.Center,
                fontSize,
                climbRateStyle.TextOutlineWidth,
                smallestSize);
            label.color = ToColor(climbRateStyle.TextColor);
            label.enableWordWrapping = false;
            return label;
        }

        var valueLabel = Label(
            "Vertical speed",
            climbRateStyle.ValueFontSize);

        if (climbRateStyle.ShowCaption)
        {
            var captionLabel = Label(
                "Climb/sink caption",
                climbRateStyle.UnitFontSize);
            captionLabel.text = "Climb/Sink";
            // The caption sits above the value: half the value's height (measured on a sample
            // reading) plus half the caption's height, plus 0.003.
            var offsetY = (MeasureTapeText(valueLabel, "+8.8").y +
                MeasureTapeText(captionLabel, captionLabel.text).y) * 0.5f;
            captionLabel.transform.localPosition =
                Vector3.up * (offsetY + 0.003f);
        }

        if (climbRateStyle.ShowUnits)
        {
            climbRateUnit = Label(
                "Climb/sink unit",
                climbRateStyle.UnitFontSize);
            climbRateUnit.text = "m/s";
            // The unit text never changes, so its size is measured once here and reused on every
            // update.
            climbRateUnitSize = MeasureTapeText(
                climbRateUnit,
                climbRateUnit.text);
        }

        return valueLabel;
    }

#if REPEATED_COPY // built from FlightHudView.cs
    private void SetClimbRateText(
        string text)
    {
        var value = climbRateValue;
        value.text = text;
        if (climbRateUnit is not { } unit)
        {
            return;
        }

        var valueSize = MeasureTapeText(value, text);
        // These offsets centre the value, gap and unit together as one span. With value 0.05 wide,
        // unit 0.03 and gap 0.006 (total 0.086), the value goes to -0.018 and the unit to +0.028,
        // each at its own centre.
        PlaceReadoutLabel(
            value,
            valueSize,
            -(0.006f + climbRateUnitSize.x) * 0.5f);
        PlaceReadoutLabel(
            unit,
            climbRateUnitSize,
            (valueSize.x + 0.006f) * 0.5f);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    public FlightHudView(
        bool showPerStructureImpulse,
        bool perStructureImpulseAtContact,
        bool showStructureVelocity,
        bool showNormalSpeed,
        bool showVelocityOnBreak,
        bool showNormalSpeedOnBreak,
        bool showPlayerVelocity,
        HudInstrumentSettings instruments,
        bool showPhysicsHud,
        HudPanelStyle physicsStyle,
        HudPanelStyle ironBootsStyle,
        HudPaletteColors palette)
    {
        this.perStructureImpulseAtContact = perStructureImpulseAtContact;
        this.showStructureVelocity = showStructureVelocity;
        this.showNormalSpeed = showNormalSpeed;
        this.showVelocityOnBreak = showVelocityOnBreak;
        this.showNormalSpeedOnBreak = showNormalSpeedOnBreak;
        this.physicsStyle = physicsStyle;
        this.ironBootsStyle = ironBootsStyle;
        speedTapeStyle = instruments.SpeedTape;
        speedTapeOffset = HudInstrumentCatalog.Speed.PanelPosition(
            instruments.Get(HudInstrumentCatalog.Speed));
        climbRateStyle = instruments.ClimbRate;
        climbRateOffset = HudInstrumentCatalog.ClimbRate.PanelPosition(
            instruments.Get(HudInstrumentCatalog.ClimbRate));
        xzLocationStyle = instruments.XzLocation;
        xzLocationOffset = HudInstrumentCatalog.XzLocation.PanelPosition(
            instruments.Get(HudInstrumentCatalog.XzLocation));
        var heading = instruments.Get(HudInstrumentCatalog.Heading);
        showHeadingTape = heading.Enabled;
        headingStyle = instruments.Heading;
        this.showPhysicsHud = showPhysicsHud;
        flightPathStyle = instruments.FlightPath;
        var held = instruments.Held;
        // Held structures are only shown inside the physics HUD when that HUD itself is enabled.
        held.InPhysicsHud =
            instruments.Held.InPhysicsHud & showPhysicsHud;
        heldStyle = held;
        // The flight path pass runs when any one of its three parts is enabled.
        showFlightPath = flightPathStyle.ShowReticle ||
            flightPathStyle.ShowPredictedPath ||
            flightPathStyle.ShowProjections;
        showHeld = heldStyle.Show;
        root = new GameObject("Flight Trainer HUD");
        try
        {
            anchor = Child(root.transform, "Physics HUD").transform;
            physicsRoot = Child(anchor, "Physics HUD contents").transform;
            instrumentAnchor = Child(root.transform, "Instruments").transform;
            // The HUD stays inactive until the first Draw, so nothing appears before its position
            // and contents are set.
            root.SetActive(false);
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader is null)
            {
                // Every line material depends on this shader, so construction fails outright
                // rather than producing invisible lines.
                throw new InvalidOperationException(
                    "The HUD line overlay shader was not available.");
            }

            lineOutline = ColorMaterial(shader, Color.black);
            hitWarningOutline = ColorMaterial(shader, ToColor(palette.Warning));
            hitbox = ColorMaterial(shader, ToColor(palette.Player));
            structureMaterials = palette.Structures.Select(
                color => ColorMaterial(shader, ToColor(color))).ToArray();
            dimStructureMaterials = palette.Structures.Select(
                color => ColorMaterial(shader, Color.Lerp(
                    Color.black,
                    ToColor(color),
                    InactiveWireframeBrightness))).ToArray();
            totalArrow = CreateArrow(
                physicsRoot,
                "Net impulse",
                hitbox,
                0.0045f,
                DrawOrder.NetPush);
            if (showPlayerVelocity)
            {
                playerVelocityArrow = CreateArrow(
                    physicsRoot,
                    "Player velocity",
                    hitbox,
                    0.002f,
                    DrawOrder.StructureVelocity);
            }
            if (showPerStructureImpulse)
            {
                var gravityMaterial = ColorMaterial(
                    shader,
                    new Color(0.82f, 0.84f, 0.95f));
                gravityArrow = CreateArrow(
                    physicsRoot,
                    "Gravity impulse",
                    gravityMaterial,
                    0.002f,
                    DrawOrder.StructurePush);

                var group = Child(physicsRoot, "Structure pushes").transform;
                // At most LiveBranchLimit per-structure push arrows exist, and they start in the
                // first structure colour.
                branches = new Arrow[LiveBranchLimit];
                for (var index = 0; index < branches.Length; index++)
                {
                    branches[index] = CreateArrow(
                        group,
                        $"Branch {index + 1}",
                        structureMaterials[0],
                        0.002f,
                        DrawOrder.StructurePush,
                        hideTip: true);
                }
            }

            root.SetActive(true);
            status = CreateHudLabel(
                physicsRoot,
                "Contact status",
                new Vector2(32f, 8f),
                TextAlignmentOptions.Top,
                physicsStyle.TextFontSize,
                physicsStyle.TextOutlineWidth);
            status.transform.localPosition = new Vector3(0f, -0.195f, -0.003f);
            physicsRoot.gameObject.SetActive(showPhysicsHud);
            root.SetActive(false);
        }
        catch
        {
            // Releases whatever was created before the failure and rethrows. Dispose can therefore
            // run with fields still unassigned.
            Dispose();
            throw;
        }
    }
#endif

    public void Hide()
    {
        root.SetActive(false);
    }

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    public void Draw(
        Transform headset,
        FlightHudFrame frame,
        HudNearbyCollider playerReference,
        System.Numerics.Vector3 offset,
        System.Numerics.Vector3 ironBootsOffset,
        IronBootsDisplay? ironBoots,
        IReadOnlyDictionary<StructureKey, HudStructureVelocity> velocities,
        IReadOnlySet<StructureKey> hitWarnings,
        IReadOnlyList<HudHeldStructure> held = null,
        Vector3? playerCenter = null,
        HitWarningMotion? playerPath = null,
        IPathWorld pathWorld = null,
        Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float> predictedHits = null,
        Func<HudHeldStructure, PathOutputs, int, float, float?> impactFinder = null)
    {
        var headsetForward = headset.forward;
        var forward = new Vector3(headsetForward.x, 0f, headsetForward.z);
        // The yaw only updates when the flattened gaze has length above 0.05 (sqrMagnitude
        // 0.0025), so looking nearly straight up or down keeps the last heading instead of
        // spinning.
        if (forward.sqrMagnitude > 0.0025f || !hasViewYaw)
        {
            if (forward.sqrMagnitude <= 0.0025f)
            {
                var sideways = headset.right;
                // Flattened right crossed with up points forward. For example, right (1,0,0) gives
                // (0,0,1), which stands in for the gaze on the first frame.
                forward = Vector3.Cross(
                    new Vector3(sideways.x, 0f, sideways.z),
                    Vector3.up);
            }
            if (forward.sqrMagnitude > 0.0025f)
            {
                viewYaw = Quaternion.LookRotation(forward, Vector3.up);
            }
            // Set even if both vectors were degenerate, leaving the identity yaw in place until a
            // usable gaze arrives.
            hasViewYaw = true;
        }

        // The HUD plane sits 0.84 m ahead of the headset and 0.23 m below it, and the offsets then
        // move along the headset's own axes.
        var translation = headset.position + headsetForward * HudPlaneMeters - headset.up * 0.23f;
        var position = translation + headset.right * offset.X +
            headset.up * offset.Y +
            headsetForward * offset.Z;
        // The physics panel turns only with the level yaw so it stays upright, while the
        // instruments follow the full headset rotation.
        anchor.SetPositionAndRotation(position, viewYaw);
        instrumentAnchor.SetPositionAndRotation(translation, headset.rotation);
        var worldToView = Quaternion.Inverse(viewYaw);
        var bodyToView = worldToView * ToUnity(frame.BodyYaw);
        // Colours are assigned before any widget is drawn so every part of this frame uses the
        // same structure colours. Held structures only take part when something displays them.
        AssignStructureColors(
            frame.Structures,
            frame.Breaks,
            showHeld || showFlightPath && flightPathStyle.ShowProjections
                ? held
                : null);

        if (showPhysicsHud)
        {
            DrawStructureVelocities(frame, velocities, worldToView, bodyToView);
            DrawNormalSpeedArrows(frame, velocities, worldToView, bodyToView);
        }
        // The scene must be computed before projections, the flight path and held structures are
        // drawn, since they read its results.
        ComputeScene(held, playerCenter, playerPath, pathWorld, impactFinder);
        TestPredictedHits(held, playerCenter, playerPath, pathWorld, predictedHits);
        bool visibleCollision;
        Vector3? capsuleCenter;
        if (showPhysicsHud)
        {
            (visibleCollision, capsuleCenter) = DrawContactGeometry(
                frame,
                worldToView,
                bodyToView,
                playerReference,
                hitWarnings);
            DrawImpulses(frame, worldToView, capsuleCenter);
            DrawPlayerVelocity(frame.Motion, worldToView, capsuleCenter);
            DrawBreakOutlines(frame.Breaks, bodyToView);

            var outcome = frame.Outcome;
            var text = Status(frame, outcome, visibleCollision);
            if (status.text != text)
            {
                status.text = text;
            }

            status.color = outcome is null ? StatusTextColor : OutcomeTextColor;
        }
        if (!root.activeSelf)
        {
            root.SetActive(true);
        }
        if (speedTapeOffset is { } speedOffset)
        {
            DrawSpeedTape(
                speedOffset,
                frame.Motion?.SpeedMetersPerSecond);
        }
        if (climbRateOffset is { } climbOffset)
        {
            DrawClimbRate(
                climbOffset,
                frame.Motion?.ClimbMetersPerSecond);
        }
        if (xzLocationOffset is { } xzOffset)
        {
            DrawXzLocation(xzOffset, frame.Motion?.WorldLocationMeters ?? (null, null));
        }
        if (showHeadingTape || headingStyle.ShowCompassLabels)
        {
            DrawHeading(headset, headsetForward);
        }
        // Projections also run while predicted impacts remain, even when no path or held display
        // is enabled.
        if (showFlightPath || showHeld || sceneImpacts.Count > 0)
        {
            DrawProjections(
                playerCenter,
                showFlightPath && flightPathStyle.ShowProjections);
        }
        if (showFlightPath)
        {
            DrawFlightPath(
                headset,
                frame.Motion,
                playerCenter,
                playerPath);
        }
        if (showHeld)
        {
            DrawHeldStructures(headset, held, playerCenter);
        }
        DrawIronBoots(headset, translation, ironBootsOffset, ironBoots);
    }
#endif

    private void DrawPlayerVelocity(
        HudMotionSample? motion,
        Quaternion worldToView,
        Vector3? capsuleCenter)
    {
        if (playerVelocityArrow is not { } arrow)
        {
            return;
        }

        // A missing sample becomes a zero vector and is hidden by the visibility check below.
        var (x, y, z) = motion?.LinearVelocityWorld ?? new Vec3();
        var local = worldToView * new Vector3(
            x,
            y,
            z);
        var speed = local.magnitude;
        // Below 0.1 m/s the direction is unreliable, and this threshold also keeps the division by
        // speed away from zero.
        var visible = motion.HasValue && float.IsFinite(speed) &&
            speed >= MinimumArrowSpeed;
        arrow.Shaft.Enabled = visible;
        arrow.Head.Enabled = visible;
        if (!visible)
        {
            return;
        }

        // The length grows with speed and is clamped to 8–140 mm. For example, 10 m/s gives 10 ×
        // 0.15 × 0.085 = 0.1275 m, and 20 m/s would give 0.255 but is capped at 0.14.
        var length = Mathf.Clamp(speed * VelocityArrowSeconds * 0.085f, 0.008f, 0.14f);
        // The head length is 45% of the length, capped at 14 mm; from about 0.031 m of length
        // onward the cap applies.
        var headLength = Mathf.Min(length * 0.45f, 0.014f);
        // Without a capsule centre the arrow starts at the panel origin.
        arrow.Root.localPosition = capsuleCenter.GetValueOrDefault();
        SetArrowDirection(
            arrow,
            local / speed,
            length,
            headLength,
            headLength * 0.55f);
    }
}
