using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Quaternion = UnityEngine.Quaternion;
using Shader = UnityEngine.Shader;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView : IDisposable
{
    /// <summary>
    /// Dim versions are built 50% toward black for structures that are not touching.
    /// </summary>
    private static readonly Color[] StructureColors =
    [
        new(1.0f, 0.72f, 0.38f),
        new(0.48f, 0.77f, 1.0f),
        new(1.0f, 0.58f, 0.81f),
        new(0.87f, 0.95f, 0.50f),
        new(0.79f, 0.67f, 1.0f),
        new(1.0f, 0.61f, 0.55f),
        new(0.47f, 0.95f, 0.92f),
    ];
    /// <summary>
    /// Impulse at which an arrow reaches full length. Smaller impulses scale linearly down to the
    /// minimum.
    /// </summary>
    private const float FullArrowImpulse = 40.0f;
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float MinimumArrowImpulse = 0.4f;
#endif
    /// <summary>
    /// Bounds both the arrow slots and the "+N more" count in the status line.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int LiveBranchLimit = 2;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int LossDashes = 6;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const int CapsuleCapSteps = 16;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private const float InactiveWireframeBrightness = 0.5f;
#endif
    /// <summary>
    /// Each pair differs in exactly one index bit, covering the 12 edges of a box. Corners must be
    /// ordered so bit 0, 1 and 2 each pick one side along one axis.
    /// </summary>
    private static readonly (int A, int B)[] BoxEdges =
    [
        (0, 1), (2, 3), (4, 5), (6, 7),
        (0, 2), (1, 3), (4, 6), (5, 7),
        (0, 4), (1, 5), (2, 6), (3, 7),
    ];
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly GameObject root;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly List<Material> materials;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Transform anchor;
#endif
    private readonly Material edging;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material hitbox;
#endif
    private readonly Material lastHitbox;
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material[] structureMaterials;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Material[] dimStructureMaterials;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly Dictionary<StructureKey, int> structureColors;
#endif
#if REPEATED_COPY // built from FlightHudView.cs
    private readonly HashSet<StructureKey> displayedStructures;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Arrow totalArrow;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly Arrow[] branches;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly List<Marker> liveMarkers;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly List<Marker> lossMarkers;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private readonly TextMeshPro status;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private Quaternion viewYaw = Quaternion.identity;
#endif
#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    private bool hasViewYaw;
#endif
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

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    public FlightHudView()
    {
        root = new GameObject("Flight Trainer HUD");
        materials = [];
        structureColors = [];
        displayedStructures = [];
        liveMarkers = [];
        lossMarkers = [];

        // The lists and root are created before this block so Dispose can run from the catch while
        // later fields are still null.
        try
        {
            anchor = root.transform;
            root.SetActive(false);
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                throw new InvalidOperationException("The HUD line overlay shader was not available.");
            }

            edging = ColorMaterial(shader, new Color(0.035f, 0.080f, 0.090f));
            hitbox = ColorMaterial(shader, new Color(0.71f, 0.84f, 0.84f));
            lastHitbox = ColorMaterial(shader, new Color(0.34f, 0.46f, 0.46f));
            Material totalMaterial = ColorMaterial(shader, new Color(0.62f, 1.0f, 0.81f));
            structureMaterials = [.. StructureColors.Select(color => ColorMaterial(shader, color))];
            dimStructureMaterials = [.. StructureColors.Select(color =>
                ColorMaterial(shader, Color.Lerp(Color.black, color, InactiveWireframeBrightness)))];
            totalArrow = CreateArrow(anchor, "Net push", totalMaterial, 0.0045f, false);
            Transform parts = Child(anchor, "Structure pushes").transform;
            branches = new Arrow[LiveBranchLimit];
            for (int index = 0; index < branches.Length; index++)
            {
                branches[index] = CreateArrow(parts, $"Branch {index + 1}", structureMaterials[0], 0.0020f, true);
            }

            GameObject text = Child(anchor, "Contact status");
            text.transform.localPosition = new Vector3(0.0f, -0.195f, -0.003f);
            text.transform.localScale = Vector3.one * 0.024f;
            status = text.AddComponent<TextMeshPro>();
            RectTransform rect = status.rectTransform;
            if (rect != null)
            {
                rect.sizeDelta = new Vector2(32.0f, 8.0f);
                rect.pivot = new Vector2(0.5f, 1.0f);
            }

            status.fontSize = 8.8f;
            status.alignment = TextAlignmentOptions.Top;
            status.richText = false;
            status.text = string.Empty;
            // The root is briefly activated so TextMeshPro initialises and fontSharedMaterial
            // exists before it is copied. It is deactivated again until the first Draw.
            root.SetActive(true);
            // A private copy, so changing its shader and queue does not alter the font's shared
            // material. It is listed in materials so Dispose destroys it.
            Material textMaterial = new(status.fontSharedMaterial);
            materials.Add(textMaterial);
            Shader overlayShader = Shader.Find("TextMeshPro/Distance Field Overlay");
            if (overlayShader != null)
            {
                textMaterial.shader = overlayShader;
            }
            else
            {
                // 8 is CompareFunction.Always, which keeps the text visible through scene geometry
                // when the overlay shader is missing.
                textMaterial.SetInt("unity_GUIZTestMode", 8);
            }

            textMaterial.renderQueue = 4000;
            status.fontSharedMaterial = textMaterial;
            MeshRenderer textRenderer = text.GetComponent<MeshRenderer>();
            textRenderer.sortingOrder = (int)DrawOrder.Text;
            textRenderer.shadowCastingMode = ShadowCastingMode.Off;
            textRenderer.receiveShadows = false;
            root.SetActive(false);
        }
        catch
        {
            // Destroys the root and any materials made so far, then rethrows so no half-built HUD
            // is used.
            Dispose();
            throw;
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.BreakOutlinesAndClimbRate.cs
    public void Hide()
    {
        root.SetActive(false);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ConstructorAndDraw.cs
    public void Draw(Transform headset, FlightHudFrame frame, HudNearbyCollider? playerReference, System.Numerics.Vector3 offset)
    {
        Vector3 gaze = headset.forward;
        Vector3 horizontalGaze = new(gaze.x, 0.0f, gaze.z);
        // Keep the last yaw while the gaze is within about 0.05 of vertical (squared length
        // 0.0025), so looking straight up or down does not spin the HUD. The first frame still has
        // to pick a yaw.
        if (horizontalGaze.sqrMagnitude > 0.0025f || !hasViewYaw)
        {
            // With no usable gaze, derive forward from the headset's right vector. For example,
            // right (1,0,0) crossed with up gives (0,0,1).
            if (horizontalGaze.sqrMagnitude <= 0.0025f)
            {
                Vector3 right = headset.right;
                Vector3 horizontalRight = new(right.x, 0.0f, right.z);
                horizontalGaze = Vector3.Cross(horizontalRight, Vector3.up);
            }

            // If right is also near vertical, the yaw stays at its previous value (identity on the
            // first frame), but it still counts as set.
            if (horizontalGaze.sqrMagnitude > 0.0025f)
            {
                viewYaw = Quaternion.LookRotation(horizontalGaze, Vector3.up);
            }
            hasViewYaw = true;
        }

        // The position follows the full gaze, 0.84 m ahead and 0.23 m below plus the user offset.
        // The rotation is yaw only, so the panel stays upright whatever the head pitch or roll.
        Vector3 origin = headset.position + gaze * (0.84f + offset.Z) + headset.up * (offset.Y - 0.230f) +
            headset.right * offset.X;
        anchor.SetPositionAndRotation(origin, viewYaw);
        // The inverse of the anchor's yaw turns world-space vectors into the anchor's local space,
        // where every HUD child is placed.
        Quaternion hudToWorld = Quaternion.Inverse(viewYaw);
        // Combines the body yaw from the frame with the same conversion into anchor space. Lost
        // contacts are drawn through it.
        Quaternion bodyToHud = hudToWorld * ToUnity(frame.BodyYaw);

        DrawPush(totalArrow, hudToWorld * ToUnity(frame.PushWorld));
        AssignStructureColors(frame.Structures);
        // Touching structures with a measured impulse come first, then larger pushes. The pool
        // generation and instance id only break ties, so equal pushes keep the same slot from
        // frame to frame.
        HudStructureFrame[] liveBranches = [.. frame.Structures
            .Where(item => item.Touching)
            .OrderByDescending(item => item.HasImpulse)
            .ThenByDescending(item => item.PushWorld.LengthSquared())
            .ThenBy(item => item.Key.PoolGeneration)
            .ThenBy(item => item.Key.InstanceId)
            .Take(LiveBranchLimit)];
        // Slots without a structure get a zero push. It is below MinimumArrowImpulse, so the arrow
        // is hidden.
        for (int index = 0; index < branches.Length; index++)
        {
            if (index >= liveBranches.Length)
            {
                DrawPush(branches[index], Vector3.zero);
                continue;
            }

            HudStructureFrame item = liveBranches[index];
            DrawPush(branches[index], hudToWorld * ToUnity(item.PushWorld), StructureMaterial(item.Key));
        }

        bool missingLocation = DrawContactGeometry(frame, hudToWorld, bodyToHud, playerReference);
        string outcome = frame.Outcome;
        string text = Status(frame, outcome, missingLocation);
        if (status.text != text)
        {
            status.text = text;
        }
        status.color = outcome == null ? new Color(0.90f, 0.97f, 0.96f) : new Color(1.0f, 0.82f, 0.57f);
        if (!root.activeSelf)
        {
            root.SetActive(true);
        }
    }
#endif

    /// <summary>
    /// Throws KeyNotFoundException if the key has no color index.
    /// </summary>
    private Material StructureMaterial(StructureKey key)
    {
        return structureMaterials[structureColors[key]];
    }

#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private static Arrow CreateArrow(Transform parent, string name, Material material,
        float width, bool branch)
    {
        Transform root = Child(parent, name).transform;
        DrawOrder order = branch ? DrawOrder.StructurePush : DrawOrder.NetPush;
        LineRenderer shaft = Line(root, "Shaft", material, width, order, Vector3.zero, Vector3.up);
        LineRenderer head = Line(root, "Head", material, width, order, Vector3.left, Vector3.up, Vector3.right);
        LineRenderer? badge = branch ? Line(root, "Structure circle", material, width, order, Arc(0.0070f, 24)) : null;
        return new Arrow(shaft, head, badge);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private static void DrawPush(Arrow arrow, Vector3 impulse, Material? color = null)
    {
        float magnitude = impulse.magnitude;
        // NaN, infinite and sub-0.4 impulses hide the whole arrow, including its badge.
        bool visible = float.IsFinite(magnitude) && magnitude >= MinimumArrowImpulse;
        arrow.Shaft.enabled = visible;
        arrow.Head.enabled = visible;
        if (arrow.Badge != null)
        {
            arrow.Badge.enabled = visible;
        }
        if (!visible)
        {
            return;
        }

        Vector3 direction = impulse / magnitude;
        // The length grows from 0.019 to 0.096. For example, an impulse of 20 gives 0.019 + 0.077
        // × 0.5 = 0.0575, and anything from 40 up is capped.
        float length = 0.019f + 0.077f * Mathf.Clamp01(magnitude / FullArrowImpulse);
        Vector3 tip = direction * length;
        // If the direction is within about 10° of the view axis (cross product squared below
        // 0.03), up is used instead so the barbs keep a width.
        Vector3 sideways = Vector3.Cross(direction, Vector3.forward);
        if (sideways.sqrMagnitude < 0.03f)
        {
            sideways = Vector3.Cross(direction, Vector3.up);
        }
        bool branch = color != null;
        sideways = sideways.normalized * (branch ? 0.0060f : 0.0095f);
        Vector3 barb = tip - direction * (branch ? 0.0120f : 0.0160f);
        arrow.Shaft.SetPosition(1, tip);
        arrow.Head.SetPosition(0, barb + sideways);
        arrow.Head.SetPosition(1, tip);
        arrow.Head.SetPosition(2, barb - sideways);
        // Only structure arrows get a material here. The net arrow keeps the one it was built
        // with.
        if (color != null && arrow.Badge != null)
        {
            arrow.Shaft.sharedMaterial = color;
            arrow.Head.sharedMaterial = color;
            arrow.Badge.sharedMaterial = color;
            // The badge is nudged toward the viewer so it covers the arrow tip.
            arrow.Badge.transform.localPosition = tip + Vector3.back * 0.003f;
        }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private Marker GetMarker(List<Marker> pool, int index, bool lost)
    {
        if (index < pool.Count)
        {
            return pool[index];
        }

        GameObject root = Child(anchor, lost ? "Lost contact" : "Live contact");
        float radius = lost ? 0.017f : 0.010f;
        // Lost circles use 72 segments, giving 12 vertices per dash period so the width curve can
        // show gaps.
        int segments = lost ? 72 : 24;
        Vector3[] circle = Arc(radius, segments);
        DrawOrder faceOrder = lost ? DrawOrder.LossFace : DrawOrder.LiveFace;
        DrawOrder rimOrder = lost ? DrawOrder.LossRim : DrawOrder.LiveRim;
        // The dark edge sits slightly behind the outline as a backing, on the face sort order.
        LineRenderer rim = Line(root.transform, "Dark edge", edging, 0.005f, faceOrder, circle);
        rim.transform.localPosition = Vector3.forward * 0.001f;
        Material material = structureMaterials[0];
        LineRenderer outline = Line(root.transform, "Outline", material, 0.0024f, rimOrder, circle);
        LineRenderer face = Line(root.transform, "Contact face", material, 0.0018f, faceOrder,
            Arc(radius + 0.006f, segments));
        LineRenderer span = Line(root.transform, "Contact span", material, 0.0022f, faceOrder,
            Vector3.zero, Vector3.one);
        if (!lost)
        {
            LineRenderer dot = Line(root.transform, "Measured contact", material, 0.009f, rimOrder,
                Vector3.left * 0.001f, Vector3.right * 0.001f);
            pool.Add(new Marker(root, outline, dot, face, span));
        }
        else
        {
            // startWidth must be read before the curve is replaced. The curve peaks at 1, so the
            // multiplier restores each renderer's own width.
            AnimationCurve dash = DashWidth();
            LineRenderer[] dashRenderers = [rim, outline, face];
            foreach (LineRenderer renderer in dashRenderers)
            {
                float baseWidth = renderer.startWidth;
                renderer.widthCurve = dash;
                renderer.widthMultiplier = baseWidth;
            }
            pool.Add(new Marker(root, outline, null, face, span));
        }
        return pool[index];
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private static void DrawMarker(Marker marker, HudContactPatch patch, Vector3 position,
        Quaternion directionToHud, Material color, bool measured)
    {
        marker.Root.transform.localPosition = position;
        marker.Rim.sharedMaterial = color;
        marker.Face.sharedMaterial = color;
        if (marker.Dot != null)
        {
            marker.Dot.sharedMaterial = color;
            marker.Dot.enabled = measured;
        }
        // Without a body normal the tilted outer ring is hidden. Otherwise the ring's +Z is turned
        // onto the normal.
        marker.Face.enabled = patch.BodyNormal != null;
        if (patch.BodyNormal is { } normal)
        {
            marker.Face.transform.localRotation =
                Quaternion.FromToRotation(Vector3.forward, directionToHud * ToUnity(normal));
        }
        marker.Root.SetActive(true);
    }
#endif

    private static void HideUnused(List<Marker> pool, int used)
    {
        for (int index = used; index < pool.Count; index++)
        {
            pool[index].Root.SetActive(false);
        }
    }

    /// <summary>
    /// Returns an empty string when there is nothing to report. The touching count appears only
    /// when more than one structure is touching.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static string Status(FlightHudFrame frame, string? outcome, bool missingLocation)
    {
        List<string> rows = [];
        if (!frame.ObserverAvailable)
        {
            rows.Add("Contact data unavailable");
        }
        if (frame.TouchingCount > 1)
        {
            string value = $"{frame.TouchingCount} touching · {frame.MeasuredCount} measured";
            if (frame.TouchingCount > LiveBranchLimit)
            {
                // For example, 4 touching with a limit of 2 adds "+2 more".
                value += $" · +{frame.TouchingCount - LiveBranchLimit} more";
            }
            rows.Add(value);
        }
        if (frame.PartialImpulse)
        {
            rows.Add(frame.MeasuredCount == 0 ? "Impulse unavailable" : "Partial impulse");
        }
        if (missingLocation)
        {
            rows.Add("Contact location unavailable");
        }
        if (outcome != null)
        {
            rows.Add(outcome);
        }
        return string.Join("\n", rows);
    }
#endif

    /// <summary>
    /// Cull 0 is Off, ZTest 8 is Always and ZWrite 0 is Off, so lines show through scene geometry
    /// from both sides. Every material is recorded for Dispose.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private Material ColorMaterial(Shader shader, Color color)
    {
        Material material = new(shader);
        materials.Add(material);
        material.SetColor("_Color", color);
        material.SetInt("_Cull", 0);
        material.SetInt("_ZTest", 8);
        material.SetInt("_ZWrite", 0);
        material.renderQueue = 4000;
        return material;
    }
#endif

    /// <summary>
    /// Points are in the child's local space, so they move with the anchor.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeadingPanelAndIronBoots.cs
    private static LineRenderer Line(Transform parent, string name, Material material, float width,
        DrawOrder order, params Vector3[] points)
    {
        GameObject child = Child(parent, name);
        LineRenderer line = child.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.sharedMaterial = material;
        line.sortingOrder = (int)order;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.startWidth = width;
        line.endWidth = width;
        line.numCapVertices = 5;
        line.positionCount = points.Length;
        for (int index = 0; index < points.Length; index++)
        {
            line.SetPosition(index, points[index]);
        }
        return line;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.FlickDisplayAndFlightPath.cs
    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        return child;
    }
#endif

    /// <summary>
    /// Returns segments + 1 points, and the last one equals the first to close the circle.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private static Vector3[] Arc(float radius, int segments)
    {
        Vector3[] points = new Vector3[segments + 1];
        for (int index = 0; index <= segments; index++)
        {
            float angle = index * (Mathf.PI * 2.0f / segments);
            points[index] = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 0.0f);
        }
        return points;
    }
#endif
    /// <summary>
    /// Each of the 6 periods is full width up to 0.55, fades to zero by 0.59, stays off until 0.96,
    /// then ramps back to full at the next period. The first dash therefore ends near 0.092 of the
    /// loop.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    private static AnimationCurve DashWidth(int dashCount = LossDashes)
    {
        Keyframe[] keys = new Keyframe[dashCount * 4 + 1];
        for (int index = 0; index <= dashCount; index++)
        {
            keys[index * 4] = new Keyframe((float)index / dashCount, 1.0f);
            if (index != dashCount)
            {
                keys[index * 4 + 1] = new Keyframe((index + 0.55f) / dashCount, 1.0f);
                keys[index * 4 + 2] = new Keyframe((index + 0.59f) / dashCount, 0.0f);
                keys[index * 4 + 3] = new Keyframe((index + 0.96f) / dashCount, 0.0f);
            }
        }

        return new AnimationCurve(keys);
    }
#endif

    private static Vector3 ToUnity(System.Numerics.Vector3 value)
    {
        return new Vector3(value.X, value.Y, value.Z);
    }

    private static Quaternion ToUnity(System.Numerics.Quaternion value)
    {
        return new Quaternion(value.X, value.Y, value.Z, value.W);
    }

#if REPEATED_COPY // built from FlightHudView.ArrowsAndMarkers.cs
    public void Dispose()
    {
        if (root != null)
        {
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        foreach (Material material in materials)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        materials.Clear();
    }
#endif

#if REPEATED_COPY // built from FlightHudView.HorizonHelpersAndRecords.cs
    private sealed record Arrow(LineRenderer Shaft, LineRenderer Head, LineRenderer? Badge);
#endif

#if REPEATED_COPY // built from FlightHudView.HorizonHelpersAndRecords.cs
    private sealed record Marker(GameObject Root, LineRenderer Rim, LineRenderer? Dot, LineRenderer Face,
        LineRenderer Span);
#endif

#if REPEATED_COPY // built from FlightHudView.ContactGeometry.cs
    private bool DrawContactGeometry(FlightHudFrame frame, Quaternion worldToView, Quaternion bodyToView,
        HudNearbyCollider? playerReference)
    {
        int boxIndex = 0;
        int meshIndex = 0;
        int playerIndex = 0;
        int liveMarkerCount = 0;
        int lossMarkerCount = 0;
        bool missingLocation = false;
        // Player colliders are deduplicated across all structures for this frame. Structure
        // colliders are deduplicated per structure only, because that set is cleared inside the
        // loop.
        drawnPlayerColliders.Clear();
        retainedPlayerColliders.Clear();
        foreach (HudStructureFrame item in frame.Structures)
        {
            int colorIndex = structureColors[item.Key];
            Material highlighted = structureMaterials[colorIndex];
            Material material = item.Touching
                ? highlighted
                : dimStructureMaterials[colorIndex];
            drawnStructureColliders.Clear();
            foreach (HudPairFrame active in item.ActivePairs)
            {
                HudPairGeometry geometry = active.Geometry;
                // Geometry from an older tick gets no placement. Its pair draws no wireframe or
                // marker and is reported as a missing location.
                HudContactPlacement? activePlacement = geometry.Tick == frame.GeometryTick
                    ? geometry.Placement : null;
                HudPlayerCollider? player = activePlacement?.Player;
                if (player != null && drawnPlayerColliders.Add(geometry.Pair.PlayerColliderId))
                {
                    DrawPlayerCollider(playerIndex++, player, activePlacement!, worldToView, hitbox);
                }
                HudBoxPreview? preview = activePlacement?.Box;
                if (preview != null && drawnStructureColliders.Add(geometry.Pair.OtherColliderId))
                {
                    DrawBox(boxIndex++, preview, activePlacement!, material, worldToView);
                }
                HudMeshPreview? mesh = activePlacement?.Mesh;
                if (mesh != null && drawnStructureColliders.Add(geometry.Pair.OtherColliderId))
                {
                    DrawMesh(meshIndex++, mesh, activePlacement!, material, worldToView);
                }
                missingLocation |= DrawContactMarkers(geometry, activePlacement, worldToView,
                    highlighted, active.HasImpulse, lost: false, liveMarkers, ref liveMarkerCount);
            }
            // Nearby colliders already drawn for an active pair of this structure are skipped.
            foreach (HudNearbyCollider nearby in item.NearbyGeometry ?? [])
            {
                if (!drawnStructureColliders.Add(nearby.ColliderId))
                {
                    continue;
                }
                HudContactPlacement placement = nearby.Placement;
                if (placement.Box is { } preview)
                {
                    DrawBox(boxIndex++, preview, placement, material, worldToView);
                }
                if (placement.Mesh is { } mesh)
                {
                    DrawMesh(meshIndex++, mesh, placement, material, worldToView);
                }
            }
            foreach (HudLossMark loss in item.Losses)
            {
                // Newest contacts first, so they take the lower lost-marker slots.
                foreach (HudPairGeometry geometry in loss.Contacts.OrderByDescending(contact =>
                    contact.Tick))
                {
                    HudContactPlacement? placement = geometry.Placement;
                    if (placement == null)
                    {
                        continue;
                    }
                    Quaternion localToView = LossRotation(placement, bodyToView);
                    int markerCount = lossMarkerCount;
                    DrawContactMarkers(geometry, placement, localToView, highlighted,
                        measured: false, lost: true, lossMarkers, ref lossMarkerCount);
                    // A player collider is kept only if this loss actually produced a marker, and
                    // only its newest-tick geometry is kept.
                    int identity = geometry.Pair.PlayerColliderId;
                    if (lossMarkerCount > markerCount &&
                        (!retainedPlayerColliders.TryGetValue(identity, out HudPairGeometry? retained) ||
                         geometry.Tick > retained.Tick))
                    {
                        retainedPlayerColliders[identity] = geometry;
                    }
                }
            }
        }
        // Retained player colliders are drawn dimmed, and only when no live pair already drew them
        // this frame.
        foreach ((int identity, HudPairGeometry geometry) in retainedPlayerColliders)
        {
            if (!drawnPlayerColliders.Add(identity) ||
                geometry.Placement is not { Player: { } player } placement)
            {
                continue;
            }
            DrawPlayerCollider(playerIndex++, player, placement,
                LossRotation(placement, bodyToView), lastHitbox);
        }
        // The reference collider is drawn last and only when neither a live nor a lost contact
        // already drew it.
        if (playerReference?.Placement is { Player: { } referencePlayer } referencePlacement &&
            drawnPlayerColliders.Add(playerReference.ColliderId))
        {
            DrawPlayerCollider(playerIndex++, referencePlayer, referencePlacement,
                worldToView, hitbox);
        }
        // Widgets past this frame's count are hidden rather than destroyed, so they can be reused
        // next frame.
        for (int index = boxIndex; index < boxes.Count; index++)
        {
            boxes[index].Root.gameObject.SetActive(false);
        }
        for (int index = meshIndex; index < meshes.Count; index++)
        {
            meshes[index].Root.gameObject.SetActive(false);
        }
        for (int index = playerIndex; index < playerColliders.Count; index++)
        {
            playerColliders[index].Root.gameObject.SetActive(false);
        }
        HideUnused(liveMarkers, liveMarkerCount);
        HideUnused(lossMarkers, lossMarkerCount);
        return missingLocation;
    }
#endif

    /// <summary>
    /// Removes the yaw stored with the placement and applies the current body yaw, so lost contacts
    /// turn with the body rather than staying fixed in the world.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private static Quaternion LossRotation(HudContactPlacement placement, Quaternion bodyToView)
    {
        return bodyToView * Quaternion.Inverse(ToUnity(placement.Origin.Yaw));
    }
#endif

#if REPEATED_COPY // built from FlightHudView.HeldPaths.cs
    private bool DrawContactMarkers(HudPairGeometry geometry, HudContactPlacement? placement,
        Quaternion worldToHud, Material color, bool measured, bool lost, List<Marker> pool,
        ref int count)
    {
        // A pair without a player collider draws nothing and counts as missing a location.
        if (placement?.Player == null)
        {
            return true;
        }
        // For lost contacts this reduces to bodyToView, because LossRotation already removed the
        // same origin yaw.
        Quaternion directionToHud = worldToHud * ToUnity(placement.Origin.Yaw);
        // No patches, or any patch without a marker point, sets the flag. The other patches are
        // still drawn.
        bool missingLocation = geometry.Patches.Length == 0;
        foreach (HudContactPatch patch in geometry.Patches)
        {
            if (placement.MarkerPoint(patch) is not { } localPoint)
            {
                missingLocation = true;
                continue;
            }
            Vector3 point = worldToHud * ToUnity(placement.Offset(localPoint));
            Marker marker = GetMarker(pool, count++, lost);
            DrawMarker(marker, patch, point, directionToHud, color, measured);
            marker.Span.enabled = patch.Points.Length > 1;
            if (marker.Span.enabled)
            {
                (System.Numerics.Vector3 start, System.Numerics.Vector3 end) = PatchSpan(patch.Points);
                // The span is hidden when the farthest pair of points coincides.
                marker.Span.enabled = start != end;
                marker.Span.sharedMaterial = color;
                // Span ends are relative to the marker point because the span is a child of the
                // marker root.
                marker.Span.SetPosition(0, worldToHud * ToUnity(placement.Offset(start)) - point);
                marker.Span.SetPosition(1, worldToHud * ToUnity(placement.Offset(end)) - point);
            }
        }
        return missingLocation;
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawBox(int index, HudBoxPreview box, HudContactPlacement placement, Material color,
        Quaternion rotation)
    {
        // Widgets grow one at a time. Callers pass consecutive indices starting at 0.
        if (index == boxes.Count)
        {
            const float thickness = 0.0016f;
            Transform transform = Child(anchor, "Structure box").transform;
            LineRenderer[] edges = new LineRenderer[BoxEdges.Length];
            for (int edge = 0; edge < edges.Length; edge++)
            {
                LineRenderer line = Line(transform, "Box edge", color, thickness,
                    DrawOrder.Wireframe);
                line.numCapVertices = 0;
                line.positionCount = 2;
                edges[edge] = line;
            }
            boxes.Add(new BoxWidget(transform, edges));
        }
        BoxWidget widget = boxes[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(box.Center));
        widget.Root.localRotation = rotation;
        // A null Shape on a new widget makes this true, so edges are always built on first use.
        // After that they are rebuilt only when the frame, size or color changes.
        if (widget.Shape?.Frame != box.Frame || widget.Shape?.HalfSize != box.HalfSize ||
            widget.Color != color)
        {
            widget.Shape = box;
            widget.Color = color;
            for (int edge = 0; edge < BoxEdges.Length; edge++)
            {
                (int first, int second) = BoxEdges[edge];
                LineRenderer line = widget.Edges[edge];
                line.sharedMaterial = color;
                // Corners are made relative to the box center and scaled by the same 0.085 used
                // for capsules and meshes.
                line.SetPosition(0, ToUnity(box.Corners[first] - box.Center) * 0.085f);
                line.SetPosition(1, ToUnity(box.Corners[second] - box.Center) * 0.085f);
            }
        }
        widget.Root.gameObject.SetActive(true);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawPlayerCollider(int index, HudPlayerCollider player,
        HudContactPlacement placement, Quaternion rotation, Material color)
    {
        if (index == playerColliders.Count)
        {
            Transform transform = Child(anchor, "Player collider").transform;
            LineRenderer front = Line(transform, "Collider profile", color, 0.0017f,
                DrawOrder.Wireframe);
            LineRenderer side = Line(transform, "Collider depth", color, 0.0011f,
                DrawOrder.Wireframe);
            // 2 × 16 + 3 = 35 points. Points 0–16 form the upper cap, 17–33 the lower cap, and 34
            // repeats point 0 to close the outline.
            int capsuleVertices = 2 * CapsuleCapSteps + 3;
            front.positionCount = side.positionCount = capsuleVertices;
            playerColliders.Add(new PlayerWidget(transform, front, side));
        }

        PlayerWidget widget = playerColliders[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(player.Center));
        // The capsule is built along local +Y, so this turns +Y onto the collider axis.
        widget.Root.localRotation = rotation *
            Quaternion.FromToRotation(Vector3.up, ToUnity(player.Axis));
        if (widget.Color != color)
        {
            widget.Color = color;
            widget.Front.sharedMaterial = color;
            widget.Side.sharedMaterial = color;
        }
        if (widget.HalfSpan != player.HalfSpan || widget.Radius != player.Radius)
        {
            widget.HalfSpan = player.HalfSpan;
            widget.Radius = player.Radius;
            float span = player.HalfSpan * 0.085f;
            float radius = player.Radius * 0.085f;
            for (int step = 0; step <= CapsuleCapSteps; step++)
            {
                float angle = step * (Mathf.PI / CapsuleCapSteps);
                float z = radius * Mathf.Cos(angle);
                float y = span + radius * Mathf.Sin(angle);
                int lower = step + CapsuleCapSteps + 1;
                widget.Front.SetPosition(step, new Vector3(z, y, 0.0f));
                widget.Front.SetPosition(lower, new Vector3(-z, -y, 0.0f));
                widget.Side.SetPosition(step, new Vector3(0.0f, y, z));
                widget.Side.SetPosition(lower, new Vector3(0.0f, -y, -z));
            }
            // The last point equals step 0 of the upper cap, drawing the straight side from the
            // lower cap's end back up.
            int supportLast = widget.Front.positionCount - 1;
            widget.Front.SetPosition(supportLast, new Vector3(radius, span, 0.0f));
            widget.Side.SetPosition(supportLast, new Vector3(0.0f, span, radius));
        }
        widget.Root.gameObject.SetActive(true);
    }
#endif

#if REPEATED_COPY // built from FlightHudView.ColliderWidgetsAndHeading.cs
    private void DrawMesh(int index, HudMeshPreview mesh, HudContactPlacement placement, Material color,
        Quaternion rotation)
    {
        if (index == meshes.Count)
        {
            meshes.Add(new MeshWidget(Child(anchor, "Structure mesh").transform));
        }
        MeshWidget widget = meshes[index];
        widget.Root.localPosition = rotation * ToUnity(placement.Offset(mesh.Center));
        widget.Root.localRotation = rotation;
        if (widget.Shape?.Offsets != mesh.Offsets || widget.Shape?.Edges != mesh.Edges ||
            widget.Shape?.Sections != mesh.Sections || widget.Color != color)
        {
            widget.Shape = mesh;
            widget.Color = color;
            const float thickness = 0.0016f;
            // Edges take priority. Sections are used only when Edges is null.
            int expected = mesh.Edges?.Length ?? mesh.Sections.Length;
            for (int line = 0; line < expected; line++)
            {
                if (line == widget.Lines.Count)
                {
                    LineRenderer renderer = Line(widget.Root, "Collider outline", color, thickness,
                        DrawOrder.Wireframe);
                    renderer.numCapVertices = 0;
                    widget.Lines.Add(renderer);
                }
                LineRenderer rendered = widget.Lines[line];
                rendered.sharedMaterial = color;
                Vector3 at(Vec3 local) => ToUnity(mesh.Offsets.Point(FlightContactPatches.Vector(local))) * 0.085f;
                if (mesh.Edges != null)
                {
                    rendered.positionCount = 2;
                    rendered.SetPosition(0, at(mesh.Edges[line].Start));
                    rendered.SetPosition(1, at(mesh.Edges[line].End));
                }
                else
                {
                    Vec3[] section = mesh.Sections[line];
                    rendered.positionCount = section.Length;
                    for (int vertex = 0; vertex < section.Length; vertex++)
                    {
                        rendered.SetPosition(vertex, at(section[vertex]));
                    }
                }
                rendered.enabled = true;
            }
            // Surplus renderers from a larger earlier shape are disabled and kept.
            for (int line = expected; line < widget.Lines.Count; line++)
            {
                widget.Lines[line].enabled = false;
            }
        }
        widget.Root.gameObject.SetActive(true);
    }
#endif

    /// <summary>
    /// Brute-force farthest pair. It needs at least one point, and if all points coincide it
    /// returns the first point twice.
    /// </summary>
    private static (System.Numerics.Vector3 Start, System.Numerics.Vector3 End) PatchSpan(ContactGeometry[] points)
    {
        System.Numerics.Vector3 first = FlightContactPatches.Vector(points[0].PointWorld);
        (System.Numerics.Vector3 Start, System.Numerics.Vector3 End) bestSpan = (first, first);
        float bestSquared = 0.0f;
        for (int firstIndex = 0; firstIndex < points.Length; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < points.Length; secondIndex++)
            {
                System.Numerics.Vector3 start = FlightContactPatches.Vector(points[firstIndex].PointWorld);
                System.Numerics.Vector3 end = FlightContactPatches.Vector(points[secondIndex].PointWorld);
                float squared = System.Numerics.Vector3.DistanceSquared(start, end);
                if (squared > bestSquared)
                {
                    bestSpan = (start, end);
                    bestSquared = squared;
                }
            }
        }
        return bestSpan;
    }

#if REPEATED_COPY // built from FlightHudView.ProjectionAndBoxRecords.cs
    private sealed record BoxWidget(Transform Root, LineRenderer[] Edges)
    {
        public HudBoxPreview? Shape { get; set; }
        public Material? Color { get; set; }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.WidgetRecords.cs
    private sealed record PlayerWidget(Transform Root, LineRenderer Front, LineRenderer Side)
    {
        public float HalfSpan { get; set; }
        public float Radius { get; set; }
        public Material? Color { get; set; }
    }
#endif

#if REPEATED_COPY // built from FlightHudView.WidgetRecords.cs
    private sealed record MeshWidget(Transform Root)
    {
        public List<LineRenderer> Lines { get; } = [];
        public HudMeshPreview? Shape { get; set; }
        public Material? Color { get; set; }
    }
#endif
    /// <summary>
    /// All HUD materials ignore depth and share queue 4000, so this order decides overlap.
    /// Wireframes are lowest, then arrows, lost markers, live markers, and text on top.
    /// </summary>
#if REPEATED_COPY // built from FlightHudView.SpeedReadoutAndDrawOrder.cs
    private enum DrawOrder
    {
        Wireframe,
        NetPush,
        StructurePush,
        LossFace,
        LossRim,
        LiveFace,
        LiveRim,
        Text,
    }
#endif
}
