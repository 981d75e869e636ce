/*
 * Builds and draws the flight HUD's predicted-motion layer. ComputeScene rebuilds one shared
 * prediction at most once per PredictionIntervalTicks physics ticks, unless the held set changes.
 * It feeds the player and every held structure with mass through RunScene, trims each structure's
 * path in LimitPaths, and stores the results in the scene* fields. DrawHeldStructures reads those
 * stored offsets and horizons to draw path lines and reticle markers, and TestPredictedHits reuses
 * the stored warning outputs when present. DrawContactGeometry turns a HUD frame into collider
 * outlines, contact markers and loss markers, drawing from pooled widgets through per-call
 * counters and hiding every pooled widget past those counters at the end.
 */
using FighterFlightMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal sealed partial class FlightHudView : System.IDisposable
    {
        /// <summary>
        /// Assembles the marker from a circle, two horizontal wings and an upward fin, with all
        /// sizes multiplied by the apparent scale for the configured viewing distance.
        /// </summary>
        private Transform CreateFlightPathMarker()
        {
            Transform marker = Child(root.transform, "Flight path marker").transform;
            Material color = ColorMaterial(hitbox.shader, ToColor(velocityStyle.LineColor));
            float scale = FighterFlightPath.ApparentScale(velocityStyle.DistanceMeters);
            float size = velocityStyle.SizeMeters * scale;
            float width = velocityStyle.LineWidth * scale / HudPlaneMeters;
            float outline = velocityStyle.LineOutlineWidth * scale / HudPlaneMeters;
            Line(marker, "Circle", color, width, outline, DrawOrder.InstrumentLines, Arc(size, 32));
            // Wings run from the circle's edge at ±size out to ±2·size, and the fin runs from size
            // up to 1.6·size; with size 0.02 the right wing spans x = 0.02 to 0.04 and the fin
            // spans y = 0.02 to 0.032.
            Line(marker, "Left wing", color, width, outline, DrawOrder.InstrumentLines, new[] { new Vector3(-size, 0, 0), new Vector3(-2 * size, 0, 0) });
            Line(marker, "Right wing", color, width, outline, DrawOrder.InstrumentLines, new[] { new Vector3(size, 0, 0), new Vector3(2 * size, 0, 0) });
            Line(marker, "Fin", color, width, outline, DrawOrder.InstrumentLines, new[] { new Vector3(0, size, 0), new Vector3(0, 1.6f * size, 0) });
            return marker;
        }

        /// <summary>
        /// markerUsed and pathUsed count how many pooled reticles and path lines this call uses; the
        /// loops after the main loop disable every pooled entry past those counts.
        /// </summary>
        private void DrawHeldStructures(Transform headset, IReadOnlyList<HudHeldStructure> held, Vector3? playerCenter)
        {
            int markerUsed = 0;
            int pathUsed = 0;
            if (held != null)
            {
                foreach (HudHeldStructure item in held)
                {
                    Vector3 velocity = item.VelocityWorld;
                    System.Numerics.Vector3? direction = FighterFlightPath.Direction(new Vec3(velocity.x, velocity.y, velocity.z));
                    // A key not yet in heldShown reads as false, and feeding the previous
                    // visibility into IsMoving gives the show/hide decision memory across frames.
                    heldShown.TryGetValue(item.Key, out bool wasShown);
                    bool show = direction.HasValue && FighterFlightPath.IsMoving(velocity.magnitude, wasShown);
                    heldShown[item.Key] = show;
                    if (show && direction.HasValue)
                    {
                        System.Numerics.Vector3 vectorNumerics = direction.GetValueOrDefault();
                        Material heldColor = StructureMaterial(item.Key);
                        Vector3? hudOrigin = null;
                        if (heldStyle.InPhysicsHud)
                        {
                            // With a stored run, the path origin is the smoothed player position;
                            // without one it falls back to the given player center, and then to
                            // the headset.
                            hudOrigin = currentRun != null ? ToUnity(SmoothPlayer(0)) : playerCenter != null ? playerCenter.Value : headset.position;
                        }
                        bool scenePath = currentRun != null && currentRun.Structures.ContainsKey(item.Key);
                        // smoothPath needs the structure to be in the current run and
                        // SmoothStructurePath to succeed, which also fills smoothOffsets and
                        // smoothStart.
                        bool smoothPath = scenePath && SmoothStructurePath(item.Key, heldStyle.PredictedPathSeconds, smoothOffsets, out smoothStart);
                        // A path is drawn when smoothing worked, or when the structure is outside
                        // the run and either has no stored horizon or a horizon of at least 0.04
                        // s. A structure inside the run whose smoothing failed gets no path this
                        // frame.
                        if (heldStyle.ShowPredictedPath && (smoothPath || (!scenePath && (!sceneStructureHorizon.TryGetValue(item.Key, out float horizon) || !(horizon < 0.04f)))))
                        {
                            // New slots start as null; the line is passed by ref and written back,
                            // so a slot can still be null later, which is why the hiding loop
                            // checks for null.
                            if (pathUsed == heldPaths.Count)
                                heldPaths.Add(null);
                            HudLine line = heldPaths[pathUsed];
                            // Smoothed paths start at smoothStart with smoothOffsets; otherwise
                            // the path starts at the structure's center with the stored scene
                            // offsets, or null offsets if none are stored.
                            DrawPredictedPath(ref line, true, item.Motion, smoothPath ? ToUnity(smoothStart) : item.CenterWorld,
                                heldStyle.PredictedPathSeconds, heldColor, heldStyle.PathWidth, heldStyle.PathOutlineWidth,
                                hudOrigin, smoothPath ? smoothOffsets : sceneStructureOffsets.GetValueOrDefault(item.Key));
                            heldPaths[pathUsed++] = line;
                        }
                        Vector3 heldDirection = new Vector3(vectorNumerics.X, vectorNumerics.Y, vectorNumerics.Z);
                        if (velocityStyle.HeldShowReticle && TryPlaceReticle(headset, item.CenterWorld,
                            heldDirection, velocityStyle.HeldDistanceMeters, out Vector3 point, out Quaternion rotation))
                        {
                            // Reticles are created only when the pool runs out, and each one is
                            // recolored every frame, so reuse across structures keeps colors
                            // right.
                            if (markerUsed == heldMarkers.Count)
                                heldMarkers.Add(CreateHeldMarker());
                            HudLine mark = heldMarkers[markerUsed++];
                            mark.Material = heldColor;
                            mark.Transform.SetPositionAndRotation(point, rotation);
                            mark.Enabled = true;
                        }
                    }
                }
            }
            for (int index = markerUsed; index < heldMarkers.Count; index++)
                heldMarkers[index].Enabled = false;
            for (int index = pathUsed; index < heldPaths.Count; index++)
                if (heldPaths[index] != null)
                    heldPaths[index].Enabled = false;
            // Keys of structures no longer held are collected first and removed afterwards,
            // because removing from a Dictionary while enumerating its Keys throws; a null list
            // drops every key.
            heldStale.Clear();
            foreach (StructureKey key in heldShown.Keys)
                if (held == null || !held.Any(item => item.Key == key))
                    heldStale.Add(key);
            foreach (StructureKey key in heldStale)
                heldShown.Remove(key);
        }

        /// <summary>
        /// Sizes itself like the flight-path marker but from the held-structure style; the material
        /// set here is only a default, because DrawHeldStructures sets each marker's material every
        /// time it is used.
        /// </summary>
        private HudLine CreateHeldMarker()
        {
            float scale = FighterFlightPath.ApparentScale(velocityStyle.HeldDistanceMeters);
            float size = velocityStyle.HeldSizeMeters * scale;
            float width = velocityStyle.HeldLineWidth * scale / HudPlaneMeters;
            float outline = velocityStyle.HeldLineOutlineWidth * scale / HudPlaneMeters;
            return Line(root.transform, "Held structure marker", structureMaterials[0], width, outline,
                DrawOrder.InstrumentLines, Arc(size, 32));
        }

        /// <summary>Runs the player and the held structures that have mass through one scene.</summary>
        private PathOutputs RunScene(IReadOnlyList<HudHeldStructure> held, List<PathStructure2> bodies,
            Vector3 center, HitWarningMotion motion, IPathWorld pathWorld, float seconds, int samples,
            bool withWarningOutputs = false)
        {
            // bodies is a reused list. Only items with Mass > 0 are added (NaN fails the test
            // too), so body i is the i-th held item with mass, not held[i]; ComputeScene builds
            // sceneItems and sceneBodies with the same filter, so the indexes line up.
            bodies.Clear();
            if (held != null)
            {
                foreach (HudHeldStructure item in held)
                {
                    if (!(item.Mass > 0))
                        continue;
                    bodies.Add(new PathStructure2(
                        ToNumerics(item.CenterWorld), ToNumerics(item.VelocityWorld), item.Mass,
                        item.ContactExtent, item.Hold, item.Flick, item.Rotation, ToNumerics(item.AngularVelocity),
                        item.Inertia, item.Sphere && item.Hull == null, ToNumerics(item.HalfExtents), item.Grounded,
                        item.InContact, item.Material, item.Hull, item.Hold2, ToNumerics(item.Acceleration),
                        ToNumerics(item.AngularAcceleration), item.HasAcceleration));
                }
            }
            // rising is true when vertical acceleration is above -1; -9.81 gives false, 0 gives
            // true.
            bool rising = motion.Acceleration.Y > -1;
            PathOutputs outputs = new PathOutputs(bodies.Count, samples);
            // The optional warning outputs use their own sample count and are filled by the same
            // PathScene2.Run call.
            PathOutputs warningOutputs = withWarningOutputs ? new PathOutputs(bodies.Count, WarningSamples) : null;
            // CollectionsMarshal.AsSpan exposes the list's backing array directly, so bodies must
            // not be added to or removed from while Run is using the span.
            PathScene2.Run(new PathPlayer(ToNumerics(center), motion.Velocity, rising, !motion.NoMovementInput),
                CollectionsMarshal.AsSpan(bodies), pathWorld, seconds, outputs, PathScene2.CarriedPlayerMass, warningOutputs);
            if (held != null)
            {
                ReleasedPredictor predictor = ReleasedPredictor.Active;
                if (predictor != null)
                {
                    // The released-path predictor adjusts the main outputs over the full horizon
                    // and the warning outputs over 0.4 s, the same window TestPredictedHits passes
                    // to its callback.
                    ReleasedPaths.Apply(predictor, held, bodies, outputs, seconds, ToNumerics(center));
                    if (warningOutputs != null)
                        ReleasedPaths.Apply(predictor, held, bodies, warningOutputs, WarningSeconds, ToNumerics(center));
                }
            }
            // Only a call that asked for warning outputs overwrites sceneWarningOutputs;
            // ComputeScene nulls the field before its own run, so a stale value cannot survive a
            // rebuild.
            if (withWarningOutputs)
                sceneWarningOutputs = warningOutputs;
            return outputs;
        }

        /// <summary>Hands the held structures the warning scene, running it when none is stored.</summary>
        private void TestPredictedHits(IReadOnlyList<HudHeldStructure> held, Vector3? playerCenter, HitWarningMotion? playerPath,
            IPathWorld pathWorld, Action<IReadOnlyList<HudHeldStructure>, PathOutputs, float> predictedHits)
        {
            if (predictedHits == null || held == null || held.Count == 0 || playerCenter == null || playerPath == null)
                return;
            // Reuses the warning outputs ComputeScene stored when its run covered 0.4 s. Otherwise
            // it runs a separate 0.4 s scene into warningRunBodies, leaving sceneRunBodies and the
            // stored scene untouched.
            PathOutputs outputs = sceneWarningOutputs ?? RunScene(held, warningRunBodies,
                playerCenter.GetValueOrDefault(), playerPath.GetValueOrDefault(), pathWorld, WarningSeconds, WarningSamples);
            predictedHits(held, outputs, WarningSeconds);
        }

        /// <summary>
        /// Decides whether the stored prediction can be kept. If not, it clears every scene field,
        /// runs one scene long enough for the longest enabled feature, trims held paths at impacts
        /// or retention, and stores per-structure offsets and horizons by key for the drawing code.
        /// </summary>
        private void ComputeScene(IReadOnlyList<HudHeldStructure> held, Vector3? playerCenter, HitWarningMotion? playerPath,
            IPathWorld pathWorld, Func<HudHeldStructure, PathOutputs, int, float, float?> impactFinder)
        {
            bool playerPaths = showFlightPath && flightPathStyle.ShowPredictedPath;
            bool heldPaths = heldStyle.ShowPredictedPath;
            bool projections = showFlightPath && flightPathStyle.ShowProjections;
            bool warnings = held != null && held.Count > 0;
            bool wanted = playerPaths || heldPaths || projections || warnings;
            bool playerAvailable = playerCenter != null && playerPath != null;
            // The stored scene is kept while ticks have not gone backwards, fewer than
            // PredictionIntervalTicks have passed and the held set matches. With an interval of 3
            // and sceneTick 100, ticks 100–102 reuse it and tick 103 rebuilds; an interval of 0 or
            // less rebuilds every call.
            int tick = PhysicsTick();
            if (wanted && playerAvailable && scenePlayerValid && tick >= sceneTick
                && tick - sceneTick < flightPathStyle.PredictionIntervalTicks && SameSceneItems(held))
                return;
            // All stored state is reset before the wanted check, so a call that needs nothing
            // leaves no leftover paths, impacts or warning outputs.
            sceneTick = tick;
            projectionStale = true;
            sceneHeldKeys.Clear();
            if (held != null)
                foreach (HudHeldStructure item in held)
                    sceneHeldKeys.Add((item.Key, item.Mass > 0));
            scenePlayerValid = false;
            sceneOutputs = null;
            sceneWarningOutputs = null;
            sceneStructureOffsets.Clear();
            sceneStructureHorizon.Clear();
            sceneHorizons.Clear();
            sceneImpacts.Clear();
            sceneBodies.Clear();
            sceneItems.Clear();
            if (!wanted || playerCenter == null || playerPath == null)
            {
                ClearRuns();
                return;
            }
            if (held != null)
                foreach (HudHeldStructure item in held)
                    if (item.Mass > 0)
                    {
                        sceneItems.Add(item);
                        // An all-zero quaternion is replaced by identity. A body counts as
                        // released when none of Hold, Hold2 or Flick has a value.
                        sceneBodies.Add(new ProjectionBody(item.Key, ToNumerics(item.CenterWorld), ToNumerics(item.HalfExtents),
                            item.Sphere, item.Wire, item.Rotation == default(System.Numerics.Quaternion) ? System.Numerics.Quaternion.Identity : item.Rotation,
                            item.ContactExtent, item.InContact, !item.Hold.HasValue && !item.Hold2.HasValue && !item.Flick.HasValue,
                            item.Age, item.Retain));
                    }
            // The run covers the longest enabled horizon, and at least 0.5 s when warnings are
            // needed; player paths of 2 s with held paths of 1 s give seconds 2 and heldSeconds 1.
            float playerSeconds = playerPaths | projections ? flightPathStyle.PredictedPathSeconds : 0;
            float heldSeconds = Mathf.Max(heldPaths ? heldStyle.PredictedPathSeconds : 0,
                projections ? flightPathStyle.PredictedPathSeconds : 0);
            float seconds = Mathf.Max(Mathf.Max(playerSeconds, heldSeconds), warnings ? 0.5f : 0);
            const int scenePaths = 24;
            // Warning outputs are requested only when the run reaches about 0.4 s, the span
            // TestPredictedHits reads; since warnings force 0.5 s, they are present whenever held
            // items exist.
            PathOutputs outputs = RunScene(held, sceneRunBodies, playerCenter.GetValueOrDefault(),
                playerPath.GetValueOrDefault(), pathWorld, seconds, scenePaths, seconds >= 0.399f);
            scenePlayerValid = true;
            sceneOutputs = outputs;
            sceneCenter = ToNumerics(playerCenter.GetValueOrDefault());
            SceneRun stored = RecordRun(outputs, sceneCenter, seconds);
            LimitPaths(outputs, seconds, heldSeconds, sceneItems, impactFinder);
            // Copies each trimmed horizon onto the recorded run's structure with the same key;
            // sceneHorizons is in sceneBodies order because LimitPaths appends in that order.
            for (int index = 0; index < sceneBodies.Count && index < sceneHorizons.Count; index++)
                if (stored.Structures.TryGetValue(sceneBodies[index].Key, out RunStructure body))
                    body.End = sceneHorizons[index];
            // The shown span is the longest of the player horizon and every structure horizon.
            float shown = playerSeconds;
            for (int index = 0; index < sceneHorizons.Count; index++)
                shown = Mathf.Max(shown, sceneHorizons[index]);
            sceneSeconds = shown;
            // Order matters: the first resample reads the untouched player path into
            // scenePlayerOffsets, cut to playerSeconds; the second rewrites outputs.Player in
            // place to span the shown time.
            ResamplePlayer(outputs.Player, scenePlayerOffsets, seconds, playerSeconds);
            ResamplePlayer(outputs.Player, outputs.Player, seconds, shown);
            for (int index = 0; index < sceneBodies.Count; index++)
            {
                // These arrays are the ones LimitPaths already cut to each structure's horizon,
                // stored by reference.
                sceneStructureOffsets[sceneBodies[index].Key] = outputs.Structures[index];
                sceneStructureHorizon[sceneBodies[index].Key] = sceneHorizons[index];
            }
        }

        /// <summary>The physics fixed tick; compared against the last prediction so the scene is rebuilt at
        /// that rate instead of once per rendered frame.</summary>
        private static int PhysicsTick()
        {
            // The Max keeps a zero step from dividing by zero, and rounding absorbs float error;
            // fixedTime 2.0 with step 0.02 gives tick 100.
            return Mathf.RoundToInt(Time.fixedTime / Mathf.Max(0.0001f, Time.fixedDeltaTime));
        }

        /// <summary>Whether the held set is what the last scene was built from, so a frame between ticks can
        /// keep it rather than rebuild it.</summary>
        private bool SameSceneItems(IReadOnlyList<HudHeldStructure> held)
        {
            int count = held != null ? held.Count : 0;
            if (count != sceneHeldKeys.Count)
                return false;
            // The comparison is order-sensitive, so the same structures held in a different order
            // count as a change and force a rebuild.
            for (int index = 0; index < count; index++)
                if (held[index].Key != sceneHeldKeys[index].Key || held[index].Mass > 0 != sceneHeldKeys[index].Mass)
                    return false;
            return true;
        }

        /// <summary>
        /// Stretches the first length seconds of a path spanning seconds across all samples, using
        /// linear interpolation.
        /// </summary>
        private static void ResamplePlayer(System.Numerics.Vector3[] source, System.Numerics.Vector3[] target, float seconds, float length)
        {
            int count = Math.Min(source.Length, target.Length);
            // The copy lets source and target be the same array, as in the second call from
            // ComputeScene.
            System.Numerics.Vector3[] original = (System.Numerics.Vector3[])source.Clone();
            for (int index = 0; index < count; index++)
            {
                // Sample i reads source position i·min(1, length/seconds): with seconds 2 and
                // length 1, sample 5 blends halfway between samples 2 and 3. A length at or above
                // seconds copies unchanged, and a length or seconds of 0 or less repeats the first
                // sample.
                float time = length <= 0 || seconds <= 0 ? 0 : Math.Min(1, length / seconds) * index;
                int low = Math.Min(count - 1, (int)time);
                int high = Math.Min(count - 1, low + 1);
                target[index] = System.Numerics.Vector3.Lerp(original[low], original[high], time - low);
            }
        }

        /// <summary>Ends each held structure's path at its predicted hit or when its retention runs out.</summary>
        private void LimitPaths(PathOutputs outputs, float seconds, float shown, IReadOnlyList<HudHeldStructure?> heldItems,
            Func<HudHeldStructure, PathOutputs, int, float, float?> impactFinder)
        {
            // heldItems is sceneItems, indexed like sceneBodies and outputs.Structures.
            for (int index = 0; index < sceneBodies.Count; index++)
            {
                ProjectionBody body = sceneBodies[index];
                // end is where the path is cut; shownSeconds limits which impact times are
                // accepted.
                float end = System.Math.Min(shown, seconds);
                float shownSeconds = seconds;
                SceneImpact? hit = null;
                if (body.Released)
                {
                    // A released body keeps its path only for the retention time left; Retain 1.5
                    // with Age 0.5 allows 1.0 s, and an expired body gets 0.
                    float retain = System.Math.Max(0, body.Retain - body.Age);
                    end = System.Math.Min(end, retain);
                    shownSeconds = System.Math.Min(shownSeconds, retain);
                }
                // Bodies already in contact are not searched for a new impact.
                if (!body.InContact && impactFinder != null && heldItems[index] is HudHeldStructure item)
                {
                    float? impact = impactFinder(item, outputs, index, seconds);
                    // Impacts within the first 0.03 s are ignored, and later ones must fall inside
                    // the allowed span plus 1 ms.
                    if (impact is float time && time > 0.03f
                        && time <= shownSeconds + 0.001f)
                    {
                        // The pose and player position are read before ResamplePath rewrites this
                        // body's path and before ComputeScene resamples the player path, so both
                        // use the full-length timeline.
                        var (center, rotation) = StructureAt(outputs, index, seconds, time);
                        hit = new SceneImpact(time, true, center, rotation, PlayerAt(outputs, seconds, time));
                        end = System.Math.Min(end, time);
                    }
                }
                // sceneHorizons and sceneImpacts are appended in body order; ComputeScene cleared
                // both before calling.
                ResamplePath(outputs, index, seconds, end);
                sceneHorizons.Add(end);
                sceneImpacts.Add(hit);
            }
        }

        /// <summary>
        /// Turns a time into a fractional sample index over the whole run and blends the
        /// neighbouring samples. With seconds 2, time 0.5 and 24 samples, the position is 0.25·23 =
        /// 5.75, blending samples 5 and 6 by 0.75; times outside the run clamp to its ends.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ContactGeometry.cs
        private static (System.Numerics.Vector3 Center, System.Numerics.Quaternion Rotation) StructureAt(PathOutputs outputs, int index,
            float seconds, float time)
        {
            System.Numerics.Vector3[] path = outputs.Structures[index];
            System.Numerics.Quaternion[] rotations = outputs.Rotations[index];
            float position = seconds <= 0 ? 0 : System.Math.Clamp(time / seconds, 0, 1) * (path.Length - 1);
            int low = System.Math.Min(path.Length - 1, (int)position);
            int high = System.Math.Min(path.Length - 1, low + 1);
            float blend = position - low;
            return (System.Numerics.Vector3.Lerp(path[low], path[high], blend),
                System.Numerics.Quaternion.Slerp(rotations[low], rotations[high], blend));
        }
#endif

        /// <summary>
        /// Uses the same time-to-sample mapping as StructureAt on the player path.
        /// </summary>
        private static System.Numerics.Vector3 PlayerAt(PathOutputs outputs, float seconds, float time)
        {
            System.Numerics.Vector3[] path = outputs.Player;
            float position = seconds <= 0 ? 0 : System.Math.Clamp(time / seconds, 0, 1) * (path.Length - 1);
            int low = System.Math.Min(path.Length - 1, (int)position);
            int high = System.Math.Min(path.Length - 1, low + 1);
            return System.Numerics.Vector3.Lerp(path[low], path[high], position - low);
        }

        /// <summary>
        /// Stretches one structure's first end seconds over all its samples, so every array keeps
        /// its length while covering only the trimmed span.
        /// </summary>
        private static void ResamplePath(PathOutputs outputs, int index, float seconds, float end)
        {
            // A cut within 1 ms of the full run leaves the path untouched.
            if (end >= seconds - 0.001f)
                return;
            int count = outputs.Structures[index].Length;
            // Copies are taken because the arrays are overwritten in place while old samples are
            // still being read.
            var original = ((System.Numerics.Vector3[])outputs.Structures[index].Clone(),
                (System.Numerics.Quaternion[])outputs.Rotations[index].Clone(), (PathFlags[])outputs.Flags[index].Clone());
            for (int sample = 0; sample < count; sample++)
            {
                // This reduces to sample·end/seconds; with end 1 and seconds 2, sample 10 reads
                // position 5.0. An end of 0 or less collapses every sample onto the first.
                float time = end <= 0 ? 0 : end * sample / System.Math.Max(1, count - 1) / seconds * (count - 1);
                int low = System.Math.Min(count - 1, (int)time);
                int high = System.Math.Min(count - 1, low + 1);
                float blend = time - low;
                outputs.Structures[index][sample] = System.Numerics.Vector3.Lerp(original.Item1[low], original.Item1[high], blend);
                outputs.Rotations[index][sample] = System.Numerics.Quaternion.Slerp(original.Item2[low], original.Item2[high], blend);
                // Flags cannot be blended, so the nearer original sample's flags are used.
                outputs.Flags[index][sample] = blend < 0.5f ? original.Item3[low] : original.Item3[high];
            }
        }

        /// <summary>
        /// Returns whether any live pair lacked a usable placement or had a patch with no point,
        /// plus the view-space center of the reference player collider when one was given.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ContactGeometry.cs
        private (bool ReticleAtPlayer, Vector3? Capsule) DrawContactGeometry(FlightHudFrame frame, Quaternion worldToView,
            Quaternion bodyToView, HudNearbyCollider playerReference, IReadOnlySet<StructureKey> hitWarnings)
        {
            int box = 0;
            int mesh = 0;
            int playerColliderCount = 0;
            int liveMarkerCount = 0;
            int lossMarkerCount = 0;
            bool emptyPatch = false;
            Vector3? capsuleCenter = null;

            // drawnPlayerColliders makes each player collider drawn once per call, and the first
            // draw wins. Live pairs come first, then break contacts, retained loss colliders and
            // the reference, so a collider seen live is not redrawn as an imprint.
            drawnPlayerColliders.Clear();
            retainedPlayerColliders.Clear();

            void VisualizePlayerCollider(int colliderId, HudPlayerCollider player, HudContactPlacement placement, Quaternion colliderToHud,
                bool imprint)
            {
                if (!drawnPlayerColliders.Add(colliderId))
                    return;
                if (playerColliderCount == playerColliders.Count)
                    playerColliders.Add(CreatePlayerCollider(playerColliderCount));
                var widget = playerColliders[playerColliderCount++];
                System.Numerics.Vector3 center = placement.Offset(player.Center);
                Quaternion rotation = colliderToHud * player.Rotation;
                widget.SetShape(player.RenderId, (float)player.Radius, player.Height);
                widget.Root.transform.SetPositionAndRotation(colliderToHud * ToUnity(center), rotation);
                // Imprints go to the geometry layer with the imprint stencil; live colliders go to
                // the preview layer with the mask turned off.
                if (imprint)
                {
                    widget.Root.name = "Released player collider";
                    widget.Root.gameObject.layer = FlightHudConfig.GeometryLayer;
                    SetImprintStencil(widget.Root.transform);
                }
                else
                {
                    widget.Root.name = "Player collider";
                    widget.Root.gameObject.layer = FlightHudConfig.PreviewLayer;
                    SetMask(widget.Root.transform, false);
                }
                widget.Root.gameObject.SetActive(true);
                if (player.TransformsSurface)
                    widget.Material = MaterialLibrary.FromPart(placement, StructurePart.Player, imprint);
                else
                    widget.Material.CopyPropertiesFromMaterial(hitbox);
            }

            foreach (HudStructureFrame structure in frame.Structures)
            {
                // Every structure key in the frame must already have a color index, or the
                // dictionary lookup throws.
                int colorIndex = structureColors[structure.Key];
                Material colliderColor = structureMaterials[colorIndex];
                Material distantColliderColor = structure.Touching ? colliderColor : dimStructureMaterials[colorIndex];
                bool predictsHit = hitWarnings != null && hitWarnings.Contains(structure.Key);
                // The drawn set is cleared per structure, so a collider shared by two structures
                // is drawn once for each of them.
                drawnStructureColliders.Clear();
                foreach (HudPairFrame pairFrame in structure.ActivePairs)
                {
                    HudPairGeometry pair = pairFrame.Geometry;
                    // Geometry from a tick other than the frame's geometry tick is treated as
                    // missing, which also makes DrawContactMarkers report an empty patch.
                    HudContactPlacement placement = pair.Tick == frame.GeometryTick ? pair.Placement : null;
                    HudPlayerCollider player = placement?.Player;
                    if (player != null)
                        VisualizePlayerCollider(pair.Pair.PlayerColliderId, player, placement, worldToView, false);
                    HudBoxPreview ownerBox = placement?.Box;
                    // Box and mesh share one drawn-set entry per collider, so when a placement has
                    // both, only the box is drawn; nearby colliders below add the entry once and
                    // draw both.
                    if (ownerBox != null && drawnStructureColliders.Add(pair.Pair.OtherColliderId))
                        DrawBox(box++, ownerBox, placement, distantColliderColor, worldToView, predictsHit);
                    HudMeshPreview ownerMesh = placement?.Mesh;
                    if (ownerMesh != null && drawnStructureColliders.Add(pair.Pair.OtherColliderId))
                        DrawMesh(mesh++, ownerMesh, placement, distantColliderColor, worldToView, predictsHit);
                    emptyPatch |= DrawContactMarkers(pair, placement, worldToView, colliderColor, false, liveMarkers, ref liveMarkerCount);
                }
                if (structure.NearbyGeometry != null)
                    foreach (HudNearbyCollider reference in structure.NearbyGeometry)
                    {
                        if (!drawnStructureColliders.Add(reference.ColliderId))
                            continue;
                        HudContactPlacement colliderPlacement = reference.Placement;
                        HudBoxPreview colliderBox = colliderPlacement.Box;
                        if (colliderBox != null)
                            DrawBox(box++, colliderBox, colliderPlacement, distantColliderColor, worldToView, predictsHit);
                        HudMeshPreview colliderMesh = colliderPlacement.Mesh;
                        if (colliderMesh != null)
                            DrawMesh(mesh++, colliderMesh, colliderPlacement, distantColliderColor, worldToView, predictsHit);
                    }
                foreach (HudLossMark loss in structure.Losses)
                {
                    // Lost contacts are visited newest first.
                    foreach (HudPairGeometry lostPair in loss.Contacts.OrderByDescending(contact => contact.Tick))
                    {
                        HudContactPlacement lostPlacement = lostPair.Placement;
                        if (lostPlacement == null)
                            continue;
                        Quaternion lostRotation = LossRotation(lostPlacement, bodyToView);
                        // The marker count before drawing shows afterwards whether this lost pair
                        // produced any marker.
                        int emptyMarkers = lossMarkerCount;
                        var playerContact = loss.Break?.PlayerContact;
                        // When the loss ended in a break with a located player contact, the break
                        // loop below draws its marker instead of the per-pair markers.
                        bool breakPoint = playerContact?.Placement != null && playerContact.Patch?.WorldPoint != null;
                        if (!breakPoint)
                            DrawContactMarkers(lostPair, lostPlacement, lostRotation, colliderColor, true, lossMarkers, ref lossMarkerCount);
                        int colliderId = lostPair.Pair.PlayerColliderId;
                        if (lossMarkerCount > emptyMarkers || breakPoint && lostPlacement.Player != null)
                        {
                            // Only the newest lost pair per player collider is kept, so the
                            // imprint shows its latest known placement.
                            if (!retainedPlayerColliders.TryGetValue(colliderId, out HudPairGeometry retained) || lostPair.Tick > retained.Tick)
                                retainedPlayerColliders[colliderId] = lostPair;
                        }
                    }
                }
            }
            // Each break with a placed player contact and a world point gets one loss marker,
            // without a span.
            foreach (HudBreak breakState in frame.Breaks)
            {
                HudPlayerBreakContact contact = breakState.PlayerContact;
                if (contact?.Placement == null)
                    continue;
                HudContactPatch patch = contact.Patch;
                if (patch?.WorldPoint == null)
                    continue;
                System.Numerics.Vector3 point = patch.WorldPoint.GetValueOrDefault();
                Marker marker = GetMarker(lossMarkers, lossMarkerCount++, true);
                Quaternion markerRotation = LossRotation(contact.Placement, bodyToView);
                if (contact.Placement.Player is HudPlayerCollider contactPlayer)
                {
                    // The point is snapped onto the player collider's surface; if that fails, the
                    // contact center is projected, and otherwise the raw point is used.
                    point = contactPlayer.PointOnSurface(point) ?? contactPlayer.PointOnSurface(contact.CenterWorld) ?? point;
                    if (contact.PlayerColliderId is int contactPlayerCollider)
                        VisualizePlayerCollider(contactPlayerCollider, contactPlayer, contact.Placement, markerRotation, true);
                }
                DrawMarker(marker, patch, markerRotation * ToUnity(contact.Placement.Offset(point)), bodyToView, StructureMaterial(breakState.Key), !contact.EstimatedContact);
                marker.Span.Enabled = false;
            }
            // Colliders already drawn live or at a break are skipped by the drawn set.
            foreach (KeyValuePair<int, HudPairGeometry> retained in retainedPlayerColliders)
            {
                HudContactPlacement placement = retained.Value.Placement;
                if (placement?.Player != null)
                    VisualizePlayerCollider(retained.Key, placement.Player, placement, LossRotation(placement, bodyToView), true);
            }

            if (playerReference != null && playerReference.Placement is HudContactPlacement referencePlacement &&
                referencePlacement.Player is HudPlayerCollider referencePlayer)
            {
                VisualizePlayerCollider(playerReference.ColliderId, referencePlayer, referencePlacement, worldToView, false);
                // capsuleCenter is assigned only here, from the reference collider's center
                // rotated into view.
                capsuleCenter ??= worldToView * ToUnity(referencePlacement.Offset(referencePlayer.Center));
            }

            // Pooled widgets past this call's counts are hidden, so nothing from an earlier frame
            // stays visible.
            for (int index = box; index < boxes.Count; index++)
                boxes[index].Root.gameObject.SetActive(false);
            for (int index = mesh; index < meshes.Count; index++)
                meshes[index].Root.gameObject.SetActive(false);
            for (int index = playerColliderCount; index < playerColliders.Count; index++)
                playerColliders[index].Root.gameObject.SetActive(false);
            HideUnused(liveMarkers, liveMarkerCount);
            HideUnused(lossMarkers, lossMarkerCount);
            return (emptyPatch, capsuleCenter);
        }
#endif

        /// <summary>
        /// Removes the placement's origin yaw before applying the body rotation; DrawContactMarkers
        /// multiplies the yaw back in, so loss markers end up rotated by bodyToView alone.
        /// </summary>
#if REPEATED_COPY // built from FlightHudView.ContactGeometry.cs
        private static Quaternion LossRotation(HudContactPlacement placement, Quaternion bodyToView)
        {
            return bodyToView * Quaternion.Inverse(ToUnity(placement.Origin.Yaw));
        }
#endif

        /// <summary>Draws a marker for each contact patch; returns whether a patch gave no point.</summary>
        private bool DrawContactMarkers(HudPairGeometry geometry, HudContactPlacement placement,
            Quaternion worldToHud, Material color, bool lost, List<Marker> pool, ref int count)
        {
            // A missing placement draws nothing and counts as an empty patch, and so does a pair
            // with no patches.
            if (placement == null)
                return true;
            Quaternion markerRotation = worldToHud * ToUnity(placement.Origin.Yaw);
            bool emptyPatch = geometry.Patches.Length == 0;
            foreach (HudContactPatch patch in geometry.Patches)
            {
                // Lost contacts snap their world point onto the player collider's surface, or keep
                // the raw point; live contacts ask the placement for a marker point, which may be
                // null.
                System.Numerics.Vector3? point = lost && patch.WorldPoint != null
                    ? placement.Player?.PointOnSurface(patch.WorldPoint.GetValueOrDefault()) ?? patch.WorldPoint.GetValueOrDefault()
                    : placement.MarkerPoint(patch);
                if (point == null)
                {
                    emptyPatch = true;
                    continue;
                }
                Vector3 local = worldToHud * ToUnity(placement.Offset(point.GetValueOrDefault()));
                // count advances once per drawn marker, so the caller's pool counter covers
                // markers from every pair.
                Marker marker = GetMarker(pool, count++, lost);
                DrawMarker(marker, patch, local, markerRotation, color, true);
                // A span is shown only for patches with at least two points whose span ends
                // differ; both ends are stored relative to the marker's own position.
                marker.Span.Enabled = patch.Points.Length > 1;
                if (marker.Span.Enabled)
                {
                    var (first, last) = PatchSpan(patch.Points);
                    marker.Span.Enabled = first != last;
                    marker.Span.Material = color;
                    marker.Span.SetPosition(0, worldToHud * ToUnity(placement.Offset(first)) - local);
                    marker.Span.SetPosition(1, worldToHud * ToUnity(placement.Offset(last)) - local);
                }
            }
            return emptyPatch;
        }
    }
}
