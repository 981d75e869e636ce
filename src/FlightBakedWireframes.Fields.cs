namespace RumbleFlightTrainer;

using System.Reflection;
using System.Text.Json;
using MelonLoader;

// Baked outlines for four convex hulls, read from embedded JSON resources.
// A baked outline is used only while the collider still matches it: cooking
// options, local bounds and scale.
internal static partial class FlightBakedWireframes
{
    public const int MaxEdges = 96;

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
#endif

    /// <summary>
    /// Resources are read on the first Match call. After that, every call uses the same dictionary.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Wireframe>> Assets =
        new(Load);
    private static readonly HashSet<string> ReportedMismatches =
        new(StringComparer.Ordinal);

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    public static bool HasBakedOutline(string meshName)
    {
        // Each name here must be handled by BakedName or be a baked MeshName itself, or it never
        // finds an outline.
        return meshName is "Ball" or "Structure_Ball" or "Structure_Disc" or
            "Structures_Ball" or
            "SmallRock" or "LargeRock" or
            "Strucutre_SmallRock" or "Structure_Boulder";
    }
#endif

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    private static string BakedName(string meshName) => meshName switch
    {
        "Structure_Ball" or "Structures_Ball" => "Ball",
        "Strucutre_SmallRock" => "SmallRock",
        "Structure_Boulder" => "LargeRock",
        _ => meshName,
    };
#endif

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    public static MeshEdge[]? Match(
        ColliderShape shape,
        string gameVersion,
        Vec3 scale)
    {
        // Only convex mesh colliders with a mesh name and local bounds can use a baked outline.
        if (shape is { Kind: "mesh", Convex: true, MeshName: { } meshName, MeshBounds: { } bounds } &&
            Assets.Value.TryGetValue(BakedName(meshName), out var wireframe))
        {
            // Cooking options must match exactly. Bounds center, bounds size and scale may each
            // differ by at most 0.0001 per axis.
            if (wireframe.CookingOptions == shape.CookingOptions &&
                Near(wireframe.Bounds.Center, bounds.Center) &&
                Near(wireframe.Bounds.Size, bounds.Size) &&
                Near(wireframe.Scale, scale))
            {
                return wireframe.Edges;
            }

            // The usual cause is a game update moving the baked hull. Log each
            // mesh once per session.
            if (ReportedMismatches.Add(meshName))
            {
                MelonLogger.Warning(
                    "Baked wireframe for " + meshName + " (game " +
                    wireframe.GameVersion + ") does not match game " +
                    gameVersion + ": cooking " + shape.CookingOptions +
                    ", bounds center " + bounds.Center + ", size " +
                    bounds.Size + ", scale " + scale + ".");
            }
        }

        return null;
    }
#endif

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    private static Dictionary<string, Wireframe> Load()
    {
        var result = new Dictionary<string, Wireframe>(StringComparer.Ordinal);
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var name in new[] { "Ball", "SmallRock", "LargeRock", "Disk" })
        {
            using var stream =
                assembly.GetManifestResourceStream(
                    "RumbleFlightTrainer.Wireframes." + name + ".json");
            if (stream is null)
                continue;
            // Missing resources are skipped without a warning. So are outlines with another format
            // version or with fewer than 6 or more than MaxEdges edges.
            if (JsonSerializer.Deserialize<Wireframe>(stream, Json) is
                    { FormatVersion: 1, Edges: { Length: >= 6 and <= MaxEdges } } value)
            {
                // The key is the MeshName inside the JSON, not the resource name, so lookups
                // through BakedName must produce that name.
                result.Add(value.MeshName, value);
            }
        }

        return result;
    }
#endif

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    private static bool Near(Vec3 left, Vec3 right) =>
        Math.Abs(left.X - right.X) <= 0.0001f &&
        Math.Abs(left.Y - right.Y) <= 0.0001f &&
        Math.Abs(left.Z - right.Z) <= 0.0001f;
#endif

#if REPEATED_COPY // built from FlightBakedWireframes.cs
    private sealed record Wireframe(
        int FormatVersion,
        string GameVersion,
        string MeshName,
        string CookingOptions,
        MeshLocalBounds Bounds,
        Vec3 Scale,
        MeshEdge[] Edges);
#endif
}
