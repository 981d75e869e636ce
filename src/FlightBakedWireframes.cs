/*
 * Maps game mesh names to wireframe edge lists loaded once from embedded JSON resources. It
 * returns the edges only when the collider's cooking options, bounds and scale match the stored
 * values. Otherwise it returns null and logs one warning per mesh name for the life of the
 * process. Resources are keyed by the MeshName inside each file rather than by the resource name.
 * Preload forces the lazy load ahead of the first Match.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace RumbleFlightTrainer
{
    internal static partial class FlightBakedWireframes
    {
#if REPEATED_COPY // built from FlightBakedWireframes.Fields.cs
        public const int MaxEdges = 96;
#endif

        public static void Preload()
        {
            _ = Assets.Value;
        }

        public static bool HasBakedOutline(string meshName)
        {
            // Lists names that are expected to have an outline. Match still returns null if the
            // mapped resource is absent or rejected.
            switch (meshName)
            {
                case "Ball":
                case "Structure_Ball":
                case "Structure_Disc":
                case "Structures_Ball":
                case "SmallRock":
                case "LargeRock":
                case "Strucutre_SmallRock":
                case "Structure_Boulder":
                    return true;

                default:
                    return false;
            }
        }

        private static string BakedName(string meshName)
        {
            // Folds name variants onto the baked asset name; unlisted names are looked up as they
            // are.
            switch (meshName)
            {
                case "Structure_Ball":
                case "Structures_Ball":
                    return "Ball";

                case "Strucutre_SmallRock":
                    return "SmallRock";

                case "Structure_Boulder":
                    return "LargeRock";

                default:
                    return meshName;
            }
        }

        public static MeshEdge[] Match(
            ColliderShape shape,
            string gameVersion,
            Vec3 scale)
        {
            // Only convex mesh colliders with both a mesh name and bounds qualify; any other shape
            // gets null without a warning.
            if (!(shape is { Kind: "mesh", Convex: true, MeshName: { } mesh,
                MeshBounds: { } bounds }))
            {
                return null;
            }

            if (!Assets.Value.TryGetValue(BakedName(mesh), out var wireframe))
            {
                return null;
            }

            // Cooking options must match exactly, while the bounds centre, bounds size and scale
            // may differ by at most 0.0001 per component.
            if (wireframe.CookingOptions == shape.CookingOptions
                && Near(wireframe.Bounds.Center, bounds.Center)
                && Near(wireframe.Bounds.Size, bounds.Size)
                && Near(wireframe.Scale, scale))
            {
                return wireframe.Edges;
            }

            // The set is keyed by the game mesh name, not the mapped name, so two variants of one
            // asset each warn once.
            if (ReportedMismatches.Add(mesh))
            {
                MelonLogger.Warning(
                    $"Baked wireframe for {mesh} (game {wireframe.GameVersion}) does not match game {gameVersion}: " +
                    $"cooking {shape.CookingOptions}, bounds center {bounds.Center}, size {bounds.Size}, scale {scale}.");
            }
            return null;
        }

        private static Dictionary<string, Wireframe> Load()
        {
            var result =
                new Dictionary<string, Wireframe>(StringComparer.Ordinal);
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in new[] { "Ball", "SmallRock", "LargeRock", "Disk" })
            {
                // A missing resource is skipped, so the dictionary can hold fewer entries than the
                // names listed.
                using var stream = assembly.GetManifestResourceStream(
                    "RumbleFlightTrainer.Wireframes." + name + ".json");
                if (stream is null)
                {
                    continue;
                }

                var parsed = JsonSerializer.Deserialize<Wireframe>(stream, Json);
                // Keeps only format 1 files with 6 to MaxEdges edges. Other files are dropped
                // without logging, and Match then treats that mesh as having no wireframe.
                if (parsed is { FormatVersion: 1, Edges: { Length: >= 6 and <= MaxEdges } })
                {
                    result.Add(parsed.MeshName, parsed);
                }
            }

            return result;
        }

        private static bool Near(Vec3 left, Vec3 right)
        {
            return MathF.Abs(left.X - right.X) <= 0.0001f
                && MathF.Abs(left.Y - right.Y) <= 0.0001f
                && MathF.Abs(left.Z - right.Z) <= 0.0001f;
        }

        /// <summary>
        /// Camel-case naming makes JSON keys like formatVersion bind to the Wireframe record's
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
#if REPEATED_COPY // built from FlightBakedWireframes.Fields.cs
        private static readonly Lazy<Dictionary<string, Wireframe>> Assets = new(Load);
#endif
#if REPEATED_COPY // built from FlightBakedWireframes.Fields.cs
        private static readonly HashSet<string> ReportedMismatches = new(StringComparer.Ordinal);
#endif

        private sealed record Wireframe(
            int FormatVersion,
            string GameVersion,
            string MeshName,
            string CookingOptions,
            MeshLocalBounds Bounds,
            Vec3 Scale,
            MeshEdge[] Edges);
    }
}
