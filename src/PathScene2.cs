/*
 * Predicts the motion of structures and the player by handing a flat floor world at the given
 * height, or none, to Run, then copying the sampled player offsets, structure offsets, contact and
 * hold-break times and final rotations into the caller's arrays. The helpers below feed Run's
 * steps. Floor and pair contact patches go to a ContactSolver, shapes are placed at most once per
 * step, and union-find groups decide when resting bodies sleep. Hold and flick drives return
 * per-mass accelerations and record when a hold breaks. Floor queries are cached by grid cell, and
 * buffers live in a per-thread Scratch.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// Rigid-body simulation of structures and the player along a predicted path: floor and pair contacts,
/// hold and flick drives, flick torque and sleeping of resting groups.
/// </summary>
internal static partial class PathScene2
{
    /// <summary>
    /// Player capsule sizes in metres; CarriedPlayerMass is the mass Simulate passes to Run.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float CarriedPlayerMass = 40f, PlayerFeetOffset = 0.97f, PlayerRadius = 0.225f;
#endif
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float PlayerHalfLength = 0.8375f, AttachedFrictionScale = 0.15f, ContactTolerance = .01f;
#endif
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float MinimumBounceSpeed = .4f, FloorCellMeters = .1f;
#endif
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private const float Separation = 1.15f, FloorTolerance = .03f, AngularDamping = 0.05f, MaxAngularSpeed = 15f;
#endif
    /// <summary>
    /// WallShrink scales half extents to 95% before the wall-block query in StructureBlocked.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private const float TorqueSpring = 1987f, TorqueDamper = 311f, WallShrink = .95f;
#endif
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float StepHeight = .35f;
#endif
    /// <summary>
    /// ContactDistance (0.02) also serves as the step length in seconds: Index divides time by it
    /// and the flick integrals accumulate error times it.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float ContactDistance = .02f, SleepThreshold = .005f, WakeReset = .4f;
#endif
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public const float GroundedSlideDeceleration = 10f, MaximumFriction = .9f;
#endif
    private const float NoInputRate = 9f;
    internal static float BiasSeconds = .9f, ContactBiasSeconds = 2f;
    internal static bool HeldFlickExcludesHold = true, RiderFollowsStructure = true;
    internal static bool ExactFlickPosition = true, ExactFlickRotation = true;
    internal static bool FlickTargetFollowsHands = true, ExactFlickSkipsBias = true;
    internal static float FlickLineRateLimit = 2f, ExactRotationContactLimit = 2f;
    /// <summary>
    /// A thread-static field gets no per-thread initialiser, so this starts null on every thread
    /// and each thread must create its own instance.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    [ThreadStatic] private static Scratch scratch;
#endif

    /// <summary>The window in seconds that the optional warning outputs cover.</summary>
    private const float WarningSeconds = 0.4f;

    /// <summary>
    /// Steps the player and the structures at 0.02 s over the given seconds and samples the
    /// offsets from each start, the rotations and the flags into outputs (and the first 0.4 s into
    /// warning outputs). Holds and flicks drive their bodies (a flick's target turns with the hands,
    /// its integrals go on from the live ones, held bodies slide with attached friction), floor and
    /// pair contacts go through the contact solver, a body blocked by a wall halts, and resting
    /// groups sleep. A structure under the player's feet carries the player and weighs carriedMass
    /// more; off it, the player is grounded only on the floor.
    /// </summary>
    public static void Run(PathPlayer player, ReadOnlySpan<PathStructure2> structures, IPathWorld? world,
        float seconds, PathOutputs outputs, float carriedMass, PathOutputs? warning)
    {
        Scratch s = scratch ??= new Scratch();
        int count = structures.Length;
        int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Max(seconds, warning is null ? 0f : WarningSeconds)
            / ContactDistance - 1e-3f));
        WorldQuery query = new() { world = world, cache = s.Cache };
        s.Cache.Clear();
        float bounceThreshold = MathF.Max(MinimumBounceSpeed, world?.BounceThreshold ?? 0f);
        ContactSolver solver = s.Solver;
        solver.Reset();
        solver.Resize(count);

        Vector3[][] positions = new Vector3[count][];
        Quaternion[][] rotations = new Quaternion[count][];
        PathFlags[][] flags = new PathFlags[count][];
        if (s.PlayerPositions.Length <= steps) s.PlayerPositions = new Vector3[steps + 1];
        if (s.PlayerGrounded.Length <= steps) s.PlayerGrounded = new bool[steps + 1];
        Vector3[] velocities = new Vector3[count], spins = new Vector3[count], integrals = new Vector3[count];
        Vector3[] angularIntegrals = new Vector3[count], sleepLinear = new Vector3[count];
        Vector3[] sleepAngular = new Vector3[count], bias = new Vector3[count], separatingAxes = new Vector3[count * count];
        Vector3[] angularBias = new Vector3[count];
        bool[] broke = new bool[count], halted = new bool[count], sleeping = new bool[count];
        bool[] onFloor = new bool[count], left = new bool[count], attached = new bool[count];
        float[] wake = new float[count];
        float?[] breaks = new float?[count], contacts = new float?[count], blocked = new float?[count];
        Matrix3[] bodyInertia = new Matrix3[count];
        Quaternion[] current = new Quaternion[count], targets = new Quaternion[count];
        WorldShape?[] placed = new WorldShape?[count];
        int[] groups = new int[count];
        List<(int, int)> links = new();
        for (int i = 0; i < count; i++)
        {
            PathStructure2 structure = structures[i];
            positions[i] = Rent(s.Positions, i, steps + 1);
            rotations[i] = Rent(s.Rotations, i, steps + 1);
            flags[i] = Rent(s.Flags, i, steps + 1);
            positions[i][0] = structure.Center;
            rotations[i][0] = current[i] = structure.OrientedRotation;
            velocities[i] = structure.Velocity;
            spins[i] = structure.AngularVelocity;
            bodyInertia[i] = InertiaOf(structure);
            wake[i] = WakeReset;
            onFloor[i] = structure.Grounded;
            attached[i] = structure.Hold.HasValue || structure.Hold2.HasValue || structure.Flick.HasValue;
            left[i] = Distance(player.Center, structure.Center) >= Threshold(structure);
            targets[i] = structure.Flick?.TargetRotation ?? Quaternion.Identity;
            // The flick integrals go on from the live controller's values.
            if (structure.Flick?.Controller is { } control)
            {
                if (control.HasIntegral) integrals[i] = control.Integral;
                if (control.HasAngular) angularIntegrals[i] = control.AngularIntegral;
            }
        }

        Vector3 playerPosition = player.Center, playerVelocity = player.Velocity;
        bool playerGrounded = player.Grounded;
        float? playerBlocked = null;
        s.PlayerPositions[0] = playerPosition;
        s.PlayerGrounded[0] = playerGrounded;
        for (int i = 0; i < count; i++)
            flags[i][0] = FlagsOf(structures[i], positions[i][0], LowestOffset(structures[i], rotations[i][0]),
                FloorUnder(structures[i], positions[i][0], rotations[i][0], ref query)?.Height, onFloor[i], playerPosition);

        for (int step = 0; step < steps; step++)
        {
            float time = step * ContactDistance, next = time + ContactDistance;
            Vector3 follow = playerPosition - player.Center;
            Vector3 feet = playerPosition - new Vector3(0f, PlayerFeetOffset, 0f);
            // The carried structure is the one whose top lies at the player's feet.
            int carried = -1;
            for (int i = 0; i < count && playerGrounded; i++)
            {
                Vector3 p = positions[i][step];
                float top = p.Y + LowestOffset(structures[i], rotations[i][step]);
                Vector2 across = new(feet.X - p.X, feet.Z - p.Z);
                if (MathF.Abs(feet.Y - top) <= FloorTolerance + ContactTolerance && across.Length() <= RadiusOf(structures[i]))
                    carried = i;
            }
            Vector3 carrier = carried >= 0 ? velocities[carried] : Vector3.Zero;

            solver.Begin();
            for (int i = 0; i < count; i++)
            {
                PathStructure2 structure = structures[i];
                Quaternion rotation = rotations[i][step];
                bool still = halted[i] || sleeping[i];
                Vector3 acceleration = new(0f, -9.81f, 0f), angular = Vector3.Zero;
                if (!still)
                {
                    bool exact = false;
                    if (structure.Flick is { } flick)
                    {
                        exact = ExactFlickPosition && flick.Controller.HasValue;
                        acceleration += exact
                            ? FlickPositionDrive(flick, i, step, time, follow, player.Velocity, positions, velocities,
                                current, integrals)
                            : Drive(flick, i, step, time, follow, player.Velocity, positions, velocities, broke, breaks, onFloor[i]);
                    }
                    if (!(HeldFlickExcludesHold && structure.Flick.HasValue))
                    {
                        acceleration += Drive(structure.Hold, i, step, time, follow, player.Velocity, positions,
                            velocities, broke, breaks, onFloor[i]);
                        acceleration += Drive(structure.Hold2, i, step, time, follow, player.Velocity, positions,
                            velocities, broke, breaks, onFloor[i]);
                    }
                    bool exactTurn = ExactRotation(structure) && structure.Flick?.TargetRotation is not null;
                    angular = exactTurn
                        ? FlickAngularDrive(structure, step, rotation, spins[i], targets[i], ref angularIntegrals[i],
                            bodyInertia[i].Inverse())
                        : Torque(structure, rotation, spins[i], targets[i]);
                    // The observed linear and angular accelerations left over from the model at the
                    // start fade out over BiasSeconds, or ContactBiasSeconds while in contact.
                    if (step == 0 && structure.HasObserved && !(exact && ExactFlickSkipsBias))
                        bias[i] = structure.ObservedAcceleration - acceleration;
                    if (step == 0 && structure.HasObserved && !(exactTurn && ExactFlickSkipsBias))
                        angularBias[i] = structure.ObservedAngularAcceleration - angular;
                    float fade = 1f - time / (structure.InContact ? ContactBiasSeconds : BiasSeconds);
                    if (fade > 0f)
                    {
                        acceleration += bias[i] * fade;
                        angular += angularBias[i] * fade;
                    }
                }
                // The flick target turns with the hand line, its rate limited to FlickLineRateLimit,
                // and with the yaw, as the game advances it each step.
                if (FlickTargetFollowsHands && structure.Flick?.Controller is { HasHandLine: true } hands)
                {
                    Vector3 rate = hands.HandLineRate.Length() > FlickLineRateLimit
                        ? Vector3.Normalize(hands.HandLineRate) * FlickLineRateLimit : hands.HandLineRate;
                    targets[i] = FlickControl.Advance(targets[i], FlickControl.Turn(hands.HandLine, rate * time),
                        hands.Yaw + hands.YawRate * time, FlickControl.Turn(hands.HandLine, rate * next),
                        hands.Yaw + hands.YawRate * next);
                }
                solver.Velocity[i] = still ? Vector3.Zero : velocities[i] + acceleration * ContactDistance;
                solver.Spin[i] = still ? Vector3.Zero : spins[i] + angular * ContactDistance;
                float mass = MathF.Max(structure.Mass, 1e-3f) + (carried == i ? carriedMass : 0f);
                solver.InverseMass[i] = still ? 0f : 1f / mass;
                solver.InverseInertia[i] = still ? Matrix3.Zero
                    : bodyInertia[i].Scaled(mass / MathF.Max(structure.Mass, 1e-3f)).Rotated(rotation).Inverse();
            }

            for (int i = 0; i < count; i++)
            {
                if (FloorUnder(structures[i], positions[i][step], rotations[i][step], ref query) is { } floor)
                    FloorPatch(structures[i], i, floor, positions[i][step], rotations[i][step],
                        LowestOffset(structures[i], rotations[i][step]), solver.Velocity[i], solver.Spin[i], solver,
                        s.Manifold, s.FloorPoints, s.FloorSeparations, s.Candidates, bounceThreshold, attached[i]);
                for (int j = i + 1; j < count; j++)
                    PairPatch(structures[i], structures[j], structures[i].Hull?.Shape, structures[j].Hull?.Shape, i, j,
                        positions[i][step], positions[j][step], rotations[i][step], rotations[j][step], solver,
                        s.Manifold, bounceThreshold, ref separatingAxes[i * count + j], placed, step);
            }
            solver.Solve();

            for (int i = 0; i < count; i++)
            {
                PathStructure2 structure = structures[i];
                Vector3 position = positions[i][step];
                Quaternion rotation = rotations[i][step];
                if (!halted[i] && !sleeping[i])
                {
                    velocities[i] = solver.Velocity[i];
                    Vector3 spin = solver.Spin[i] / (1f + AngularDamping * ContactDistance);
                    spins[i] = spin.Length() > MaxAngularSpeed ? Vector3.Normalize(spin) * MaxAngularSpeed : spin;
                    Vector3 moved = position + (velocities[i] + solver.PositionVelocity[i]) * ContactDistance;
                    Quaternion turned = Integrate(rotation, spins[i] + solver.PositionSpin[i], ContactDistance);
                    if (StructureBlocked(structure, moved, turned, ref query))
                    {
                        halted[i] = true;
                        blocked[i] ??= next;
                        velocities[i] = spins[i] = Vector3.Zero;
                    }
                    else
                    {
                        position = moved;
                        rotation = turned;
                    }
                }
                positions[i][step + 1] = position;
                rotations[i][step + 1] = current[i] = rotation;
                onFloor[i] = solver.TouchesFloor[i];
            }
            UpdateSleep(structures, step, broke, carried, attached, halted, sleeping, velocities, spins, wake,
                sleepLinear, sleepAngular, bodyInertia, current, solver, links, groups);

            // The player falls unless supported, slows on the ground without input, rides the
            // structure that carries it and stops against walls.
            if (carried >= 0 && RiderFollowsStructure)
            {
                playerPosition += positions[carried][step + 1] - positions[carried][step];
                playerVelocity = velocities[carried] + new Vector3(playerVelocity.X - carrier.X, 0f, playerVelocity.Z - carrier.Z);
            }
            else
            {
                if (!playerGrounded) playerVelocity.Y -= 9.81f * ContactDistance;
                if (playerGrounded && !player.HasInput)
                {
                    float keep = MathF.Exp(-NoInputRate * ContactDistance);
                    playerVelocity = new Vector3(playerVelocity.X * keep, playerVelocity.Y, playerVelocity.Z * keep);
                }
                Vector3 moved = playerPosition + playerVelocity * ContactDistance;
                if (PlayerBlocked(moved, ref query))
                {
                    playerBlocked ??= next;
                    moved = new Vector3(playerPosition.X, moved.Y, playerPosition.Z);
                    playerVelocity = new Vector3(0f, playerVelocity.Y, 0f);
                }
                playerGrounded = false;
                if (FloorBelow(moved - new Vector3(0f, PlayerFeetOffset, 0f), ref query) is { } ground
                    && moved.Y - PlayerFeetOffset <= ground.Height + ContactTolerance)
                {
                    moved.Y = ground.Height + PlayerFeetOffset;
                    playerVelocity.Y = MathF.Max(playerVelocity.Y, 0f);
                    playerGrounded = true;
                }
                playerPosition = moved;
            }
            s.PlayerPositions[step + 1] = playerPosition;
            s.PlayerGrounded[step + 1] = playerGrounded;

            for (int i = 0; i < count; i++)
            {
                Vector3 position = positions[i][step + 1];
                Quaternion rotation = rotations[i][step + 1];
                float lowest = LowestOffset(structures[i], rotation);
                flags[i][step + 1] = FlagsOf(structures[i], position, lowest,
                    FloorUnder(structures[i], position, rotation, ref query)?.Height, onFloor[i], playerPosition);
                // Contact counts only after the structure has been out of reach of the player.
                if (Distance(playerPosition, position) >= Threshold(structures[i])) left[i] = true;
                else if (left[i]) contacts[i] ??= next;
            }
        }

        Fill(outputs, seconds);
        if (warning is not null) Fill(warning, MathF.Min(seconds, WarningSeconds));

        void Fill(PathOutputs into, float window)
        {
            int samples = into.Player.Length;
            for (int k = 0; k < samples; k++)
            {
                int at = Index(k, samples, window, steps);
                into.Player[k] = s.PlayerPositions[at] - player.Center;
                into.PlayerGrounded[k] = s.PlayerGrounded[at];
                for (int i = 0; i < into.Structures.Length && i < count; i++)
                {
                    into.Structures[i][k] = positions[i][at] - positions[i][0];
                    into.Rotations[i][k] = rotations[i][at];
                    into.Flags[i][k] = flags[i][at];
                }
            }
            for (int i = 0; i < into.Structures.Length && i < count; i++)
            {
                into.ContactSeconds[i] = contacts[i] <= window + 1e-4f ? contacts[i] : null;
                into.HoldBreakSeconds[i] = breaks[i] <= window + 1e-4f ? breaks[i] : null;
                into.BlockedSeconds[i] = blocked[i] <= window + 1e-4f ? blocked[i] : null;
            }
            into.PlayerBlockedSeconds = playerBlocked <= window + 1e-4f ? playerBlocked : null;
        }
    }

    /// <summary>
    /// Example: a flick controller with angular control and a contact angular acceleration of
    /// length 3 exceeds the limit of 2, so the result is false and exact rotation is not used.
    /// </summary>
    private static bool ExactRotation(PathStructure2 structure) => ExactFlickRotation &&
        structure.Flick is { Controller: { HasAngular: true } control } &&
        (!control.HasContactAcceleration || control.ContactAngularAcceleration.Length() <= ExactRotationContactLimit);

    /// <summary>
    /// Reusable buffers; the 256-entry arrays bound how many contact points one floor patch can
    /// collect.
    /// </summary>
    private sealed partial class Scratch
    {
        public readonly ContactSolver Solver = new();
        public readonly Manifold Manifold = new();
        public readonly Vector3[] FloorPoints = new Vector3[256];
        public readonly float[] FloorSeparations = new float[256];
        public readonly Vector3[] Candidates = new Vector3[256]; // 256 max convex-hull verts/8 box corners
#if REPEATED_COPY // built from PathSimulationScene2.cs
        public readonly Dictionary<(int, int, int), PathFloor?> Cache = new();
#endif
        /// <summary>
        /// Pools for Rent, one array per slot index.
        /// </summary>
        public readonly List<Vector3[]> Positions = new();
        public readonly List<Quaternion[]> Rotations = new();
        public readonly List<PathFlags[]> Flags = new();
        public Vector3[] PlayerPositions = Array.Empty<Vector3>();
        public bool[] PlayerGrounded = Array.Empty<bool>();
    }

    /// <summary>
    /// Every output array must have at least structures.Length entries; finalRotations may be
    /// shorter, and structures beyond its length are skipped.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public static void Simulate(PathPlayer player, ReadOnlySpan<PathStructure2> structures, float? floorY,
        float seconds, Span<Vector3> playerOffsets, Vector3[][] structureOffsets, float?[] contactSeconds,
        float?[] holdBreakSeconds, Quaternion[]? finalRotations = null)
    {
        // At least two player samples are requested even when the caller wants fewer, so Index can
        // map the last sample to the full duration.
        PathOutputs output = new(structures.Length, Math.Max(2, playerOffsets.Length));
        Run(player, structures, floorY is { } y ? new FlatPathWorld(y) : null, seconds, output, CarriedPlayerMass, null);
        for (int i = 0; i < playerOffsets.Length; i++) playerOffsets[i] = output.Player[i];
        for (int i = 0; i < structures.Length; i++)
        {
            // Only as many samples as each caller array holds are copied.
            for (int k = 0; k < structureOffsets[i].Length; k++) structureOffsets[i][k] = output.Structures[i][k];
            contactSeconds[i] = output.ContactSeconds[i]; holdBreakSeconds[i] = output.HoldBreakSeconds[i];
            if (finalRotations is not null && i < finalRotations.Length)
                finalRotations[i] = output.Rotations[i][^1];
        }
    }
#endif

    /// <summary>
    /// Grows the pool with empty slots up to index and replaces a slot only when it is too short.
    /// The returned array can be longer than asked and still hold old values: a slot of 100 asked
    /// for 50 comes back unchanged.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static T[] Rent<T>(List<T[]> pool, int index, int length)
    {
        while (pool.Count <= index) pool.Add(Array.Empty<T>());
        if (pool[index].Length < length) pool[index] = new T[length];
        return pool[index];
    }
#endif

#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static void FloorPatch(PathStructure2 structure, int index, PathFloor floor, Vector3 position, Quaternion rotation,
        float lowestOffset, Vector3 velocity, Vector3 spin, ContactSolver solver, Manifold manifold, Vector3[] points,
        float[] separations, Vector3[] candidates, float bounceThreshold)
    {
        // Reach covers what one 0.02 s step could close plus a margin. Example: falling at 5 m/s
        // with no spin gives 0.02 + 5 × 0.02 = 0.12 m.
        float reach = ContactDistance + MathF.Max(0f, -velocity.Y) * ContactDistance +
                      spin.Length() * RadiusOf(structure) * ContactDistance;
        // The whole body's lowest point is above floor plus reach, so no corner can touch.
        if (position.Y - lowestOffset > floor.Height + reach) return;
        int count = 0, candidateCount = ContactCandidates(structure, rotation, candidates);
        for (int i = 0; i < candidateCount; i++)
        {
            Vector3 corner = candidates[i];
            float separation = position.Y + corner.Y - floor.Height;
            // Once the point buffer is full, the remaining candidates are skipped.
            if (separation > reach || count == points.Length) continue;
            points[count] = position + corner; separations[count] = separation; count++;
        }
        if (count == 0) return;
        manifold.SetReduced(points.AsSpan(0, count), separations.AsSpan(0, count), Vector3.UnitY);
        PathMaterial material = PathMaterial.Combine(structure.Material ?? PathMaterial.Fallback, floor.Material);
        // Body index -1 stands for the static floor, so it gets a zero position.
        solver.AddPatch(-1, index, Vector3.Zero, position, rotation, manifold, material, bounceThreshold, ContactDistance);
    }
#endif

    private static void PairPatch(PathStructure2 sa, PathStructure2 sb, ConvexShape? shapeA, ConvexShape? shapeB, int a, int b,
        Vector3 pa, Vector3 pb, Quaternion qa, Quaternion qb, ContactSolver solver, Manifold manifold, float bounceThreshold,
        ref Vector3 separatingAxis, WorldShape?[] placed, int step)
    {
        float radiusA = RadiusOf(sa), radiusB = RadiusOf(sb);
        Vector3 relative = solver.Velocity[b] - solver.Velocity[a];
        // The margin grows with the relative speed and with spin times radius, scaled by the 0.02
        // step.
        float margin = ContactDistance +
                       (relative.Length() + solver.Spin[a].Length() * radiusA + solver.Spin[b].Length() * radiusB) * ContactDistance;
        float reach = radiusA + radiusB + margin;
        // Bounding-sphere rejection on squared lengths. Example: radii 0.5 and 0.4 with margin
        // 0.03 give reach 0.93, so centres 1 m apart are skipped.
        if ((pb - pa).LengthSquared() > reach * reach) return;
        WorldShape? placedA = null, placedB = null;
        // Shapes are placed only when both bodies have convex shapes; otherwise PairContact.Test
        // gets null placed shapes.
        if (shapeA is not null && shapeB is not null)
        {
            placedA = Place(placed, a, shapeA, pa, qa, step);
            placedB = Place(placed, b, shapeB, pb, qb, step);
        }
        // separatingAxis is passed by ref, so the caller keeps whatever axis the test leaves in
        // it.
        if (!PairContact.Test(sa, pa, qa, shapeA, sb, pb, qb, shapeB, margin, manifold, ref separatingAxis, placedA, placedB))
            return;
        PathMaterial material = PathMaterial.Combine(sa.Material ?? PathMaterial.Fallback, sb.Material ?? PathMaterial.Fallback);
        solver.AddPatch(a, b, pa, pb, qb, manifold, material, bounceThreshold, ContactDistance);
    }

    /// <summary>
    /// Lazily creates one WorldShape per index and re-places it only when its Step differs. Each
    /// shape is transformed at most once per step however many pairs use it, which assumes a body's
    /// pose does not change within a step.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static WorldShape Place(WorldShape?[] placed, int index, ConvexShape shape, Vector3 centre, Quaternion rotation, int step)
    {
        WorldShape placedShape = placed[index] ??= new WorldShape();
        if (placedShape.Step != step)
        {
            placedShape.Set(shape, centre, rotation);
            placedShape.Step = step;
        }
        return placedShape;
    }
#endif

    /// <summary>
    /// A box uses its half-diagonal: half extents (0.5, 0.5, 1) give √1.5 ≈ 1.22.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static float RadiusOf(PathStructure2 structure) => structure.Hull is { } hull ? hull.Radius :
        structure.Sphere ? structure.HalfExtents.X : structure.HalfExtents.Length();
#endif

#if REPEATED_COPY // built from PathSimulationScene2.cs
    internal static Matrix3 InertiaOf(PathStructure2 structure)
    {
        Matrix3 unit;
        if (structure.Hull is { } hull) unit = hull.Shape.UnitInertia;
        else if (structure.Sphere)
            unit = Matrix3.Diagonal(new Vector3(0.4f * structure.HalfExtents.X * structure.HalfExtents.X));
        else
        {
            Vector3 h = structure.HalfExtents;
            // Solid-box inertia per kilogram from half extents: a cube with h = 0.5 gives (0.25 +
            // 0.25) / 3 ≈ 0.167 on each axis.
            unit = Matrix3.Diagonal(new Vector3(h.Y * h.Y + h.Z * h.Z, h.X * h.X + h.Z * h.Z, h.X * h.X + h.Y * h.Y) / 3f);
        }
        // Mass is floored at 0.001 so a zero or negative mass cannot give a zero or inverted
        // tensor.
        Matrix3 inertia = unit.Scaled(MathF.Max(structure.Mass, 0.001f));
        // A positive Inertia rescales the tensor so its trace equals 3 × Inertia while keeping the
        // axis ratios. Example: trace 6 and Inertia 4 give a scale of 12 / 6 = 2.
        if (structure.Inertia > 0f && inertia.Trace > 1e-9f) inertia = inertia.Scaled(3f * structure.Inertia / inertia.Trace);
        return inertia;
    }
#endif

    /// <summary>
    /// Each call decays every awake body's wake value, recharges it when the accumulated motion
    /// carries enough energy, and then unions bodies joined by contact links. A group sleeps only
    /// when none of its non-halted members is both awake and holding positive wake. Members of a
    /// sleeping group lose their velocity and spin, and members of a group that wakes again have
    /// their sums cleared.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static void UpdateSleep(ReadOnlySpan<PathStructure2> structures, int step, bool[] broke, int carried, bool[] attached,
        bool[] halted, bool[] sleeping, Vector3[] velocities, Vector3[] spins, float[] wake, Vector3[] sleepLinear,
        Vector3[] sleepAngular, Matrix3[] bodyInertia, Quaternion[] rotations, ContactSolver solver, List<(int, int)> links,
        int[] groups)
    {
        // Union-find root lookup with path halving, which shortens the chains as it walks.
        int Root(int node)
        {
            while (groups[node] != node) node = groups[node] = groups[groups[node]];
            return node;
        }

        int count = structures.Length;
        solver.CopyLinks(links);
        for (int i = 0; i < count; i++)
        {
            if (halted[i] || sleeping[i]) continue;
            PathStructure2 structure = structures[i];
            // A body counts as driven by an unbroken hold, any flick, or being the carried index;
            // driven bodies never start to sleep.
            bool driven = structure.Hold.HasValue && !broke[i] || structure.Hold2.HasValue && !broke[i] ||
                          structure.Flick.HasValue || carried == i;
            if (driven)
            {
                wake[i] = WakeReset;
                sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
                continue;
            }
            // Motion is accumulated and tested only once wake has decayed below 0.2.
            if (wake[i] < 0.2f || wake[i] < ContactDistance)
            {
                // These are running sums, not averages, so slow drift adds up across calls until
                // it crosses the threshold.
                sleepLinear[i] += velocities[i] + solver.PositionVelocity[i];
                sleepAngular[i] += spins[i] + solver.PositionSpin[i];
                Vector3 local = Vector3.Transform(sleepAngular[i], Quaternion.Conjugate(rotations[i]));
                // Kinetic energy per unit mass: ½v² plus ½ωᵀIω / m, with ω taken into body space
                // to match the body-space inertia.
                float energy = 0.5f * (sleepLinear[i].LengthSquared() +
                                       Vector3.Dot(local, bodyInertia[i].Times(local)) / MathF.Max(structure.Mass, 0.001f));
                int contacts = 0;
                foreach ((int first, int second) in links)
                    if (first == i || second == i) contacts++;
                // Bodies with more contacts need more energy to stay awake: two links give (1 + 2)
                // × 0.005 = 0.015.
                float threshold = (1 + contacts) * SleepThreshold;
                if (energy >= threshold)
                {
                    // Example: energy 0.03 against threshold 0.015 gives a ratio of 2 (the cap),
                    // so wake = 2 × 0.5 × 0.4 + 0.02 × 2 = 0.44.
                    wake[i] = MathF.Min(energy / threshold, 2f) * 0.5f * WakeReset + ContactDistance * contacts;
                    sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
                }
            }
            // Wake drops by 0.02 per call, so a body reset to 0.4 waits about ten calls before its
            // motion is tested.
            wake[i] = MathF.Max(wake[i] - ContactDistance, 0f);
        }

        for (int i = 0; i < count; i++) groups[i] = i;
        foreach ((int first, int second) in links)
            if (!halted[first] && !halted[second]) groups[Root(first)] = Root(second);

        for (int i = 0; i < count; i++)
        {
            if (halted[i]) continue;
            int root = Root(i);
            bool groupAsleep = true;
            for (int k = 0; k < count && groupAsleep; k++)
                if (!halted[k] && Root(k) == root && !sleeping[k] && wake[k] > 0f) groupAsleep = false;
            if (groupAsleep && !sleeping[i])
            {
                sleeping[i] = true;
                velocities[i] = Vector3.Zero;
                spins[i] = Vector3.Zero;
            }
            else if (!groupAsleep && sleeping[i])
            {
                sleeping[i] = false;
                // A woken body starts at zero wake with cleared sums, so its motion is tested
                // again on the next call.
                wake[i] = 0f;
                sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
            }
        }
    }
#endif

    /// <summary>
    /// Friction can be scaled down freely, but scaling up stops at 0.9 or the original value,
    /// whichever is higher. Examples: 0.6 × 2 gives 0.9, 1.0 × 2 stays 1.0, and 0.6 × 0.15 gives
    /// 0.09.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static PathMaterial Scale(PathMaterial material, float friction)
    {
        PathMaterial scaled = material;
        scaled.DynamicFriction = MathF.Min(material.DynamicFriction * friction, MathF.Max(material.DynamicFriction, MaximumFriction));
        scaled.StaticFriction = MathF.Min(material.StaticFriction * friction, MathF.Max(material.StaticFriction, MaximumFriction));
        return scaled;
    }
#endif

    /// <summary>
    /// Fills into with contact points relative to the centre, rotated but not translated, and
    /// returns how many were written.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static int ContactCandidates(PathStructure2 structure, Quaternion rotation, Vector3[] into)
    {
        Quaternion normalized = Quaternion.Normalize(rotation);
        if (structure.Hull is { } hull)
        {
            Matrix4x4 matrix = Matrix4x4.CreateFromQuaternion(normalized);
            // Hull points beyond the buffer length are dropped.
            int count = Math.Min(hull.Points.Length, into.Length);
            for (int i = 0; i < count; i++) into[i] = Vector3.Transform(hull.Points[i], matrix);
            return count;
        }
        if (structure.Sphere)
        {
            // A sphere's only candidate is straight down in world space, whatever its rotation.
            into[0] = new Vector3(0f, -structure.HalfExtents.X, 0f);
            return 1;
        }
        Vector3 h = structure.HalfExtents;
        // Bits 0, 1 and 2 of i pick the sign on X, Y and Z: i = 5 (binary 101) gives (+X, −Y, +Z).
        for (int i = 0; i < 8; i++)
            into[i] = Vector3.Transform(new Vector3((i & 1) == 0 ? -h.X : h.X, (i & 2) == 0 ? -h.Y : h.Y,
                (i & 4) == 0 ? -h.Z : h.Z), normalized);
        return 8;
    }
#endif

#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static PathFlags FlagsOf(PathStructure2 structure, Vector3 position, float lowestOffset, float? floor, bool rests,
        Vector3 player)
    {
        PathFlags flags = PathFlags.None;
        // A body counts as on the floor when flagged as resting, or when its lowest point is
        // within 0.03 m of the floor height.
        if (rests || floor is { } y && position.Y - lowestOffset <= y + FloorTolerance) flags |= PathFlags.OnFloor;
        if (Distance(player, position) < Threshold(structure)) flags |= PathFlags.TouchingPlayer;
        return flags;
    }
#endif

    private static Vector3 Drive(ModifierDrive? maybe, int index, int step, float time, Vector3 follow, Vector3 playerVelocity,
        Vector3[][] positions, Vector3[] velocities, bool[] broke, float?[] breaks, bool onFloor)
    {
        // Only a Hold stops after its index is marked broken; other kinds keep returning
        // acceleration.
        if (maybe is not { } drive || drive.Kind == ModifierKind.Hold && broke[index]) return Vector3.Zero;
        // Only a Hold touching the floor uses the grounded scale and the horizontal-only result.
        bool grounded = drive.Kind == ModifierKind.Hold & onFloor;
        float scale = grounded ? drive.GroundScale : drive.ForceScale;
        float spring = ModifierPathModel.SpringPerKg(in drive, scale);
        float damping = ModifierPathModel.DampingPerKg(in drive, scale);
        // Head and hand are shifted by the follow offset and their velocities made relative to the
        // player before the target is computed.
        Vector3 target = ModifierPathModel.Target(drive with
        {
            Head = drive.Head + follow, Hand = drive.Hand + follow,
            HeadVelocity = drive.HeadVelocity - playerVelocity, HandVelocity = drive.HandVelocity - playerVelocity
        }, time);
        // The break time is recorded only the first time, so breaks keeps the earliest break.
        if (ModifierPathModel.BreaksAt(in drive, velocities[index].Length(), grounded) && !broke[index])
        {
            broke[index] = true;
            breaks[index] = time;
        }
        Vector3 acceleration = spring * (target - positions[index][step]) - damping * velocities[index];
        // Example: (1, −2, 3) becomes (1, 0, 3) when grounded, or (1, 7.81, 3) in the air, where
        // the added 9.81 cancels gravity.
        return grounded ? new Vector3(acceleration.X, 0f, acceleration.Z) : acceleration + new Vector3(0f, 9.81f, 0f);
    }

    /// <summary>PID drive of the flicked structure's origin toward the hand target, with gravity compensation.</summary>
    private static Vector3 FlickPositionDrive(ModifierDrive drive, int index, int step, float time,
        Vector3 follow, Vector3 playerVelocity, Vector3[][] positions, Vector3[] velocities, Quaternion[] rotations, Vector3[] integrals)
    {
        // Requires a controller on the drive; the ! throws if it is absent.
        FlickState control = drive.Controller!.Value;
        drive = drive with
        {
            Head = drive.Head + follow, Hand = drive.Hand + follow,
            HeadVelocity = drive.HeadVelocity - playerVelocity, HandVelocity = drive.HandVelocity - playerVelocity
        };
        Vector3 target = ModifierPathModel.Target(drive, time);
        // The error is measured at the controller's origin offset rotated into world space, not at
        // the body centre.
        Vector3 current = positions[index][step] + Vector3.Transform(control.OriginOffset, rotations[index]);
        Vector3 error = target - current;
        // Skipping step 0 leaves the integral unchanged on the first step.
        if (step > 0) integrals[index] += error * ContactDistance;
        // 9.81 upward is added so the PID output does not have to hold the body against gravity.
        return FlickControl.PositionAcceleration(error, velocities[index], integrals[index], control.Kp,
                   control.Ki, control.Kd, 1000f * drive.ForceScale, ContactDistance) + new Vector3(0, 9.81f, 0);
    }

    /// <summary>PID torque toward the flick's target rotation, returned as world-space angular acceleration.</summary>
    private static Vector3 FlickAngularDrive(PathStructure2 structure, int step, Quaternion rotation,
        Vector3 spin, Quaternion target, ref Vector3 integral, Matrix3 inverseInertia)
    {
        ModifierDrive drive = structure.Flick!.Value;
        FlickState control = drive.Controller!.Value;
        Vector3 error = FlickControl.ErrorDegrees(rotation, target);
        if (step > 0) integral += error * ContactDistance;
        // The world spin is taken into body space, so the torque is computed in local axes.
        Vector3 localOmega = Vector3.Transform(spin, Quaternion.Conjugate(Quaternion.Normalize(rotation)));
        Vector3 torque = FlickControl.TorqueLocal(error, integral, localOmega, control.AngularKp,
            control.AngularKi, control.AngularKd, structure.Mass, control.TorqueMultiplier, ContactDistance);
        // Local torque goes through the inverse inertia and back to world space as angular
        // acceleration.
        return Vector3.Transform(inverseInertia.Times(torque), Quaternion.Normalize(rotation));
    }

    private static Vector3 Torque(PathStructure2 structure, Quaternion rotation, Vector3 spin, Quaternion? moving = null)
    {
        if (structure.Flick is not { TargetRotation: { } target } drive || structure.Inertia <= 0f) return Vector3.Zero;
        // Heavier bodies get more torque: 300 kg gives 1 and 75 kg gives (0.25)^1.5 = 0.125.
        float massScale = MathF.Pow(structure.Mass / 300f, 1.5f);
        // A moving target overrides the fixed target rotation; the error is the world-frame
        // rotation still needed.
        Vector3 error = RotationVector(Quaternion.Normalize(moving ?? target) * Quaternion.Conjugate(rotation));
        return massScale * drive.ForceScale * (TorqueSpring * error - TorqueDamper * spin) / structure.Inertia;
    }

    private static Vector3 RotationVector(Quaternion q)
    {
        // Flipping to W ≥ 0 keeps the angle within π, so the error takes the shorter way round.
        // Example: 90° about Y, q = (0, 0.707, 0, 0.707), gives 2 × atan2(0.707, 0.707) = π/2, so
        // the result is (0, 1.571, 0).
        q = Quaternion.Normalize(q);
        if (q.W < 0f) q = new Quaternion(-q.X, -q.Y, -q.Z, -q.W);
        Vector3 axis = new(q.X, q.Y, q.Z);
        float length = axis.Length();
        if (length < 1e-6f) return Vector3.Zero;
        return axis / length * (2f * MathF.Atan2(length, q.W));
    }

    private static Quaternion Integrate(Quaternion rotation, Vector3 spin, float dt)
    {
        float speed = spin.Length();
        if (speed < 1e-6f) return rotation;
        // World-frame spin, so the increment multiplies on the left. Example: ω = (0, π, 0) with
        // dt 0.02 turns 0.063 rad about Y.
        return Quaternion.Normalize(Quaternion.CreateFromAxisAngle(spin / speed, speed * dt) * rotation);
    }

    public static float LowestOffset(PathStructure2 structure, Quaternion rotation)
    {
        // M12, M22 and M32 are the world Y components of the rotated local X, Y and Z axes.
        Matrix4x4 m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        if (structure.Hull is { } hull)
        {
            // Starting at 0 keeps the result non-negative even when every hull point sits above
            // the centre.
            float lowest = 0f;
            foreach (Vector3 point in hull.Points)
                lowest = MathF.Max(lowest, -(m.M12 * point.X + m.M22 * point.Y + m.M32 * point.Z));
            return lowest;
        }
        if (structure.Sphere) return structure.HalfExtents.X;
        Vector3 h = structure.HalfExtents;
        // Example: half extents (1, 0.5, 0.5) rotated 45° about Z give 0.707 × 1 + 0.707 × 0.5 ≈
        // 1.06.
        return MathF.Abs(m.M12) * h.X + MathF.Abs(m.M22) * h.Y + MathF.Abs(m.M32) * h.Z;
    }

    /// <summary>
    /// Maps a sample to a step index at 0.02 s per step: 2 s, 11 samples and sample 3 give 0.6 s,
    /// which is step 30.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static int Index(int sample, int samples, float seconds, int steps) =>
        Math.Clamp((int)MathF.Round((samples > 1 ? seconds * sample / (samples - 1) : 0f) / ContactDistance), 0, steps);
#endif

    /// <summary>
    /// The capsule radius plus 110% of the structure's contact extent.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    private static float Threshold(PathStructure2 structure) =>
        new PlayerCapsule(Vector3.Zero, 0.6125f, PlayerRadius).Radius + 1.1f * structure.ContactExtent;
#endif

    private static float Distance(Vector3 player, Vector3 structure)
    {
        PlayerCapsule capsule = new(player, 0.6125f, PlayerRadius);
        // The structure's height is clamped onto the capsule's vertical segment, and the distance
        // is measured to that point.
        float along = Math.Clamp(structure.Y - capsule.Center.Y, -capsule.HalfLength, capsule.HalfLength);
        return (structure - new Vector3(capsule.Center.X, capsule.Center.Y + along, capsule.Center.Z)).Length();
    }

    /// <summary>
    /// Recovers local half extents from world-axis extents by solving the system whose coefficients
    /// are |w.Mij|, using Cramer's rule. The identity rotation returns extents unchanged. At 45°
    /// about Y the X and Z rows match, the determinant is 0 (below 0.05), and the result falls back
    /// to a cube of the smallest extent.
    /// </summary>
#if REPEATED_COPY // built from PathSimulationScene2.cs
    public static Vector3 EstimateHalfExtents(Quaternion rotation, Vector3 extents)
    {
        Matrix4x4 w = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        float a11 = MathF.Abs(w.M11), a21 = MathF.Abs(w.M21), a31 = MathF.Abs(w.M31);
        float a12 = MathF.Abs(w.M12), a22 = MathF.Abs(w.M22), a32 = MathF.Abs(w.M32);
        float a13 = MathF.Abs(w.M13), a23 = MathF.Abs(w.M23), a33 = MathF.Abs(w.M33);
        float det = a11 * (a22 * a33 - a32 * a23) - a21 * (a12 * a33 - a32 * a13) + a31 * (a12 * a23 - a22 * a13);
        float smallest = MathF.Min(extents.X, MathF.Min(extents.Y, extents.Z));
        if (MathF.Abs(det) < AngularDamping) return new Vector3(smallest);
        float x = (extents.X * (a22 * a33 - a32 * a23) - a21 * (extents.Y * a33 - a32 * extents.Z) +
                   a31 * (extents.Y * a23 - a22 * extents.Z)) / det;
        float y = (a11 * (extents.Y * a33 - a32 * extents.Z) - extents.X * (a12 * a33 - a32 * a13) +
                   a31 * (a12 * extents.Z - extents.Y * a13)) / det;
        float z = (a11 * (a22 * extents.Z - extents.Y * a23) - a21 * (a12 * extents.Z - extents.Y * a13) +
                   extents.X * (a12 * a23 - a22 * a13)) / det;
        // Any solved component at or below 0.05 also falls back to the cube.
        if (x <= AngularDamping || y <= AngularDamping || z <= AngularDamping) return new Vector3(smallest);
        return new Vector3(x, y, z);
    }
#endif

    private static PathFloor? FloorBelow(Vector3 lowestPoint, ref WorldQuery query)
    {
        if (query.world is null) return null;
        // Raising the probe by StepHeight finds floors up to 0.35 m above the lowest point.
        Vector3 probe = lowestPoint + new Vector3(0f, StepHeight, 0f);
        (int, int, int) key = ((int)MathF.Floor(probe.X / FloorCellMeters), (int)MathF.Floor(probe.Z / FloorCellMeters),
            (int)MathF.Round(probe.Y * 2f));
        // The key uses 0.1 m X and Z cells and Y rounded to half metres, ordered (x, z, y): probe
        // (1.23, 0.6, −0.05) gives (12, −1, 1). Null results are cached too, so misses are not
        // queried again.
        if (!query.cache.TryGetValue(key, out PathFloor? floor)) query.cache[key] = floor = query.world.FloorBelow(probe);
        return floor;
    }

    private static PathFloor? FloorUnder(PathStructure2 structure, Vector3 center, Quaternion rotation, ref WorldQuery query) =>
        FloorBelow(center - new Vector3(0f, LowestOffset(structure, rotation), 0f), ref query);

    private static bool StructureBlocked(PathStructure2 structure, Vector3 center, Quaternion rotation, ref WorldQuery query) =>
        query.world is not null && query.world.Blocked(center + new Vector3(0f, StepHeight, 0f), rotation,
            structure.HalfExtents * WallShrink, structure.Sphere ? PathShape.Sphere : PathShape.Box);

    private static bool PlayerBlocked(Vector3 center, ref WorldQuery query) =>
        query.world is not null && query.world.Blocked(center + new Vector3(0f, StepHeight, 0f), Quaternion.Identity,
            new Vector3(0.21374999f, 0.795625f, 0.21374999f), PathShape.Capsule);

    /// <summary>
    /// Passed by ref so both fields travel together without copying; Auto layout lets the runtime
    /// order the fields.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct WorldQuery
    {
        public IPathWorld world;
        public Dictionary<(int, int, int), PathFloor?> cache;
    }
}
