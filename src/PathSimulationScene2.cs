using System;
using System.Collections.Generic;
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>
/// Deterministic contact solver for the convex-hull scene.
/// </summary>
internal static partial class PathScene2
{
    public const float CarriedPlayerMass = 40f;
    public const float PlayerFeetOffset = 0.97f;
    public const float PlayerRadius = 0.225f;
    public const float PlayerHalfLength = 0.8375f;
    public const float AttachedFrictionScale = 0.15f;
    public const float ContactTolerance = 0.01f;
    public const float MinimumBounceSpeed = 0.4f;

    public const float FloorCellMeters = 0.1f;
    private const float Separation = 1.15f;
    private const float FloorTolerance = 0.03f;
    private const float AngularDamping = 0.05f;
    private const float MaxAngularSpeed = 15f;
    private const float TorqueSpring = 1987f;
    private const float TorqueDamper = 311f;

    public const float StepHeight = 0.35f;

    private const float WallShrink = 0.95f;

    public const float ContactDistance = 0.02f;
    public const float SleepThreshold = 0.005f;
    public const float WakeReset = 0.4f;
    public const float GroundedSlideDeceleration = 10f;
#if REPEATED_COPY // built from PathScene2.cs
    private const float NoInputRate = 9f;
#endif
    public const float MaximumFriction = 0.9f;

    /// <summary>
    /// Per-thread scratch lets separate threads simulate at once without sharing buffers or the
    /// floor cache.
    /// </summary>
    [ThreadStatic] private static Scratch? scratch;

    private sealed partial class Scratch
    {
#if REPEATED_COPY // built from PathScene2.cs
        public readonly ContactSolver Solver = new();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly Manifold Manifold = new();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly Vector3[] FloorPoints = new Vector3[256];
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly float[] FloorSeparations = new float[256];
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly Vector3[] Candidates = new Vector3[256];
#endif
        public readonly Dictionary<(int X, int Z, int Elevation), PathFloor?> Cache = new();
#if REPEATED_COPY // built from PathScene2.cs
        public readonly List<Vector3[]> Positions = new();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly List<Quaternion[]> Rotations = new();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public readonly List<PathFlags[]> Flags = new();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public Vector3[] PlayerPositions = Array.Empty<Vector3>();
#endif
#if REPEATED_COPY // built from PathScene2.cs
        public bool[] PlayerGrounded = Array.Empty<bool>();
#endif
    }

    private struct RunContext
    {
        public IPathWorld world;
        public Dictionary<(int X, int Z, int Elevation), PathFloor?> cache;
    }

    public static void Simulate(
        PathPlayer player,
        ReadOnlySpan<PathStructure2> structures,
        float? floorY,
        float seconds,
        Span<Vector3> playerOffsets,
        Vector3[][] structureOffsets,
        float?[] contactSeconds,
        float?[] holdBreakSeconds,
        Quaternion[]? finalRotations = null)
    {
        // At least two samples are kept, so the last sample maps to the full duration in Index.
        PathOutputs outputs = new(structures.Length, Math.Max(2, playerOffsets.Length));
        Run(player, structures, floorY is { } value ? new FlatPathWorld(value, PathMaterial.Fallback) : null,
            seconds, outputs, CarriedPlayerMass, null);
        for (int sample = 0; sample < playerOffsets.Length; sample++)
            playerOffsets[sample] = outputs.Player[sample];
        for (int i = 0; i < structures.Length; i++)
        {
            for (int sample = 0; sample < structureOffsets[i].Length; sample++)
                structureOffsets[i][sample] = outputs.Structures[i][sample];
            contactSeconds[i] = outputs.ContactSeconds[i];
            holdBreakSeconds[i] = outputs.HoldBreakSeconds[i];
            if (finalRotations is not null && i < finalRotations.Length)
                finalRotations[i] = outputs.Rotations[i][^1];
        }
    }

#if REPEATED_COPY // built from PathScene2.cs
    internal static float BiasSeconds = 0.9f;
#endif

    private static T[] Rent<T>(List<T[]> pool, int index, int length)
    {
        while (pool.Count <= index) pool.Add(Array.Empty<T>());
        // An array only grows and keeps stale contents from earlier runs. Callers must use the
        // length they asked for, not the array's length.
        if (pool[index].Length < length) pool[index] = new T[length];
        return pool[index];
    }

    private static void FloorPatch(
        PathStructure2 structure,
        int index,
        PathFloor floor,
        Vector3 position,
        Quaternion rotation,
        float lowestOffset,
        Vector3 velocity,
        Vector3 spin,
        ContactSolver solver,
        Manifold manifold,
        Vector3[] points,
        float[] separations,
        Vector3[] candidates,
        float bounceThreshold,
        bool attached)
    {
        // Margin is the distance covered in one 0.02 s step plus 0.02 m slop, counting only
        // downward speed and spin at the rim. Falling at 5 m/s with no spin gives 0.02 + 5 × 0.02
        // = 0.12 m.
        float predictive = ContactDistance
            + MathF.Max(0f, -velocity.Y) * ContactDistance
            + spin.Length() * RadiusOf(structure) * ContactDistance;
        if (position.Y - lowestOffset > floor.Height + predictive) return;

        int count = 0;
        int candidateCount = ContactCandidates(structure, rotation, candidates);
        for (int i = 0; i < candidateCount; i++)
        {
            Vector3 corner = candidates[i];
            float separation = position.Y + corner.Y - floor.Height;
            // Candidates beyond the margin are skipped. Once the 256-slot buffer is full, further
            // candidates are dropped.
            if (separation > predictive || count == points.Length) continue;
            points[count] = position + corner;
            separations[count] = separation;
            count++;
        }
        if (count == 0) return;
        manifold.SetReduced(points.AsSpan(0, count), separations.AsSpan(0, count), Vector3.UnitY);
        PathMaterial material = PathMaterial.Combine(structure.Material ?? PathMaterial.Fallback, floor.Material);
        // A held or flicked body slides on the floor with its friction scaled by AttachedFrictionScale.
        if (attached) material = Scale(material, AttachedFrictionScale);
        // Body index −1 marks the floor side of the patch.
        solver.AddPatch(-1, index, Vector3.Zero, position, rotation, manifold, material, bounceThreshold, ContactDistance);
    }

#if REPEATED_COPY // built from PathScene2.cs
    private static void PairPatch(
        PathStructure2 sa, PathStructure2 sb,
        ConvexShape? shapeA, ConvexShape? shapeB,
        int a, int b,
        Vector3 pa, Vector3 pb,
        Quaternion qa, Quaternion qb,
        ContactSolver solver, Manifold manifold, float bounceThreshold,
        ref Vector3 separatingAxis,
        WorldShape[] placed, int step)
    {
        float radiusA = RadiusOf(sa);
        float radiusB = RadiusOf(sb);
        Vector3 closingVelocity = solver.Velocity[b] - solver.Velocity[a];
        float predictive = ContactDistance + (closingVelocity.Length()
            + solver.Spin[a].Length() * radiusA
            + solver.Spin[b].Length() * radiusB) * ContactDistance;

        // Bounding-sphere gate before the full convex query.
        Vector3 separation = pb - pa;
        float safe = radiusA + radiusB + predictive;
        // Squared lengths avoid a square root. Radii of 0.5 and 0.3 with a margin of 0.05 reject
        // centres farther apart than 0.85 m.
        if (separation.LengthSquared() > safe * safe) return;

        WorldShape? placedA = null, placedB = null;
        if (shapeA is not null && shapeB is not null)
        {
            placedA = Place(placed, a, shapeA, pa, qa, step);
            placedB = Place(placed, b, shapeB, pb, qb, step);
        }
        if (!PairContact.Test(sa, pa, qa, shapeA, sb, pb, qb, shapeB,
            predictive, manifold, ref separatingAxis, placedA, placedB))
            return;

        PathMaterial material = PathMaterial.Combine(
            sa.Material ?? PathMaterial.Fallback,
            sb.Material ?? PathMaterial.Fallback);
        solver.AddPatch(a, b, pa, pb, qb, manifold, material, bounceThreshold, ContactDistance);
    }
#endif

    /// <summary>Returns the body's placed hull, materialising at most once per step.</summary>
    private static WorldShape Place(
        WorldShape[] placed, int index, ConvexShape shape,
        Vector3 centre, Quaternion rotation, int step)
    {
        // Each body keeps one placed hull for reuse. The step stamp means the first pose passed in
        // a step wins, so every query in that step must pass the same pose.
        WorldShape cached = placed[index] ??= new WorldShape();
        if (cached.Step != step)
        {
            cached.Set(shape, centre, rotation);
            cached.Step = step;
        }
        return cached;
    }

    /// <summary>
    /// Bounding radius: the hull's farthest point, the sphere radius, or the box half-diagonal
    /// (1.732 for unit half extents).
    /// </summary>
    private static float RadiusOf(PathStructure2 structure) =>
        structure.Hull is { } hull ? hull.Radius
            : structure.Sphere ? structure.HalfExtents.X
            : structure.HalfExtents.Length();

    /// <summary>
    /// Body inertia about its centre of mass: the hull's exact integral, a
    /// solid sphere, or a solid cuboid.
    /// </summary>
    internal static Matrix3 InertiaOf(PathStructure2 structure)
    {
        Matrix3 unit;
        if (structure.Hull is { } hull) unit = hull.Shape.UnitInertia;
        else if (structure.Sphere) unit = Matrix3.Diagonal(
            new Vector3(0.4f * structure.HalfExtents.X * structure.HalfExtents.X));
        else
        {
            Vector3 h = structure.HalfExtents;
            // Solid cuboid from half extents: m(h₁² + h₂²)/3. A 1 m cube (h = 0.5) gives 0.1667
            // per kilogram on each axis.
            unit = Matrix3.Diagonal(new Vector3(h.Y * h.Y + h.Z * h.Z,
                h.X * h.X + h.Z * h.Z, h.X * h.X + h.Y * h.Y) / 3f);
        }
        // Mass is floored at 1e-3 so a massless body still gets an invertible tensor.
        Matrix3 inertia = unit.Scaled(MathF.Max(structure.Mass, 1e-3f));
        // A positive Inertia rescales the tensor so its mean diagonal equals Inertia, keeping the
        // shape's axis ratios. For example, trace 0.6 with Inertia 0.5 is scaled by 2.5.
        if (structure.Inertia > 0f && inertia.Trace > 1e-9f)
            inertia = inertia.Scaled(3f * structure.Inertia / inertia.Trace);
        return inertia;
    }

    private static void UpdateSleep(
        ReadOnlySpan<PathStructure2> structures, int step, bool[] broke,
        int carried, bool[] attached, bool[] halted, bool[] sleeping,
        Vector3[] velocities, Vector3[] spins, float[] wake,
        Vector3[] sleepLinear, Vector3[] sleepAngular,
        Matrix3[] bodyInertia, Quaternion[] rotations,
        ContactSolver solver, List<(int A, int B)> links, int[] groups)
    {
        int count = structures.Length;
        solver.CopyLinks(links);
        PathStructure2 structure;
        for (int i = 0; i < count; i++)
        {
            if (halted[i] || sleeping[i]) continue;
            structure = structures[i];
            // Driven bodies and the carried controller never bank motion.
            if ((structure.Hold.HasValue && !broke[i]) ||
                (structure.Hold2.HasValue && !broke[i]) ||
                structure.Flick.HasValue || carried == i)
            {
                wake[i] = WakeReset;
                sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
                continue;
            }

            // Motion is only banked once wake has dropped below half of WakeReset, so a freshly
            // woken body is not judged on its first steps.
            if (wake[i] < WakeReset * 0.5f || wake[i] < ContactDistance)
            {
                sleepLinear[i] += velocities[i] + solver.PositionVelocity[i];
                sleepAngular[i] += spins[i] + solver.PositionSpin[i];
                Vector3 localSpin = Vector3.Transform(
                    sleepAngular[i], Quaternion.Conjugate(rotations[i]));
                // Banked energy per kilogram: half of the summed speed squared plus spin·I·spin
                // over mass. The spin is taken into body space first, because bodyInertia is in
                // body space.
                float banked = .5f * (sleepLinear[i].LengthSquared()
                    + Vector3.Dot(localSpin, bodyInertia[i].Times(localSpin))
                        / MathF.Max(structure.Mass, 1e-3f));
                int neighbours = 0;
                foreach ((int a, int b) in links)
                {
                    if (a == i || b == i) neighbours++;
                }
                // Each contact link raises the bar, so stacked bodies need more motion to stay
                // awake. Two neighbours give 3 × 0.005 = 0.015.
                float threshold = (1 + neighbours) * SleepThreshold;
                if (banked >= threshold)
                {
                    // Life is capped at 2, so wake never exceeds WakeReset + 0.02 per neighbour.
                    // Banked 0.03 against 0.015 with two neighbours gives 0.4 + 0.04 = 0.44.
                    float life = MathF.Min(banked / threshold, 2f);
                    wake[i] = life * WakeReset * .5f + ContactDistance * neighbours;
                    sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
                }
            }
            // Wake falls 0.02 per step, so a full WakeReset of 0.4 runs out after 20 steps unless
            // motion is banked again.
            wake[i] = MathF.Max(wake[i] - ContactDistance, 0f);
        }

        // Transitive closure of the contact graph via the solver's own
        // links; union-find over the links, every boundary.
        for (int i = 0; i < count; i++) groups[i] = i;
        // Path halving keeps the union-find trees shallow. It rewrites groups while it searches.
        static int root(int x, int[] g) { while (g[x] != x) x = g[x] = g[g[x]]; return x; }
        foreach ((int a, int b) in links)
        {
            // Halted bodies join no group, so they never hold a sleeping stack awake or link two
            // separate stacks.
            if (!halted[a] && !halted[b]) groups[root(a, groups)] = root(b, groups);
        }

        for (int i = 0; i < count; i++)
        {
            if (halted[i]) continue;
            int group = root(i, groups);
            bool groupAsleep = true;
            // groupAsleep stays true only while no live member of the group still has wake left. A
            // true value puts the body to sleep, so a whole group sleeps or wakes together.
            for (int j = 0; j < count && groupAsleep; j++)
            {
                if (!halted[j] && root(j, groups) == group
                    && !sleeping[j] && wake[j] > 0f) groupAsleep = false;
            }
            if (groupAsleep && !sleeping[i])
            {
                sleeping[i] = true;
                velocities[i] = Vector3.Zero;
                spins[i] = Vector3.Zero;
            }
            else if (!groupAsleep && sleeping[i])
            {
                // A body woken by its group restarts with zero wake and an empty bank. It must
                // bank fresh motion before it can keep others awake.
                sleeping[i] = false;
                wake[i] = 0f;
                sleepLinear[i] = sleepAngular[i] = Vector3.Zero;
            }
        }
    }

    private static PathMaterial Scale(PathMaterial material, float friction)
    {
        return material with
        {
            DynamicFriction = MathF.Min(material.DynamicFriction * friction,
                MathF.Max(material.DynamicFriction, MaximumFriction)),
            StaticFriction = MathF.Min(material.StaticFriction * friction,
                MathF.Max(material.StaticFriction, MaximumFriction)),
        };
    }

    private static int ContactCandidates(
        PathStructure2 structure, Quaternion rotation, Vector3[] into)
    {
        Quaternion q = Quaternion.Normalize(rotation);
        if (structure.Hull is { } hull)
        {
            Matrix4x4 m = Matrix4x4.CreateFromQuaternion(q);
            int candidateCount = Math.Min(hull.Points.Length, into.Length);
            for (int i = 0; i < candidateCount; i++)
                into[i] = Vector3.Transform(hull.Points[i], m);
            return candidateCount;
        }
        // A sphere offers only its lowest point, which serves the floor test only.
        if (structure.Sphere) { into[0] = new Vector3(0f, -structure.HalfExtents.X, 0f); return 1; }
        Vector3 h = structure.HalfExtents;
        // The bits of i select the sign on each axis to give all 8 box corners, so the buffer
        // needs at least 8 slots.
        for (int i = 0; i < 8; i++)
        {
            Vector3 c = new((i & 1) == 0 ? -h.X : h.X,
                            (i & 2) == 0 ? -h.Y : h.Y,
                            (i & 4) == 0 ? -h.Z : h.Z);
            into[i] = Vector3.Transform(c, q);
        }
        return 8;
    }

    private static PathFlags FlagsOf(
        PathStructure2 structure, Vector3 position, float lowestOffset, float? floor,
        bool rests, Vector3 player)
    {
        PathFlags flags = PathFlags.None;
        // OnFloor is set either by rests or by the lowest point lying within 0.03 m of the floor.
        if (rests || floor is { } floorY && position.Y - lowestOffset <= floorY + FloorTolerance)
            flags |= PathFlags.OnFloor;
        if (Distance(player, position) < Threshold(structure))
            flags |= PathFlags.TouchingPlayer;
        return flags;
    }

    /// <summary>
    /// Constant solver input for the interval from
    /// <paramref name="step"/> to <c>step + 1</c>.
    /// </summary>
#if REPEATED_COPY // built from PathScene2.cs
    private static Vector3 Drive(
        ModifierDrive? maybe,
        int index,
        int step,
        float time,
        Vector3 player,
        Vector3 playerVelocity,
        Vector3[][] positions,
        Vector3[] velocities,
        bool[] broke,
        float?[] breaks,
        bool onFloor)
    {
        // A flick gives no drive once broken.
        if (maybe is not { } drive || drive.Kind == ModifierKind.Flick && broke[index])
            return Vector3.Zero;
        bool hold = drive.Kind == ModifierKind.Hold;
        float scale = hold && onFloor ? drive.GroundScale : drive.ForceScale;

        float spring = ModifierPathModel.SpringPerKg(in drive, scale);
        float damping = ModifierPathModel.DampingPerKg(in drive, scale);
        // Head and hand move into world space by the player's position, and their velocities are
        // made relative to the player.
        ModifierDrive inertial = drive with
        {
            Head = drive.Head + player,
            Hand = drive.Hand + player,
            HeadVelocity = drive.HeadVelocity - playerVelocity,
            HandVelocity = drive.HandVelocity - playerVelocity,
        };
        Vector3 target = ModifierPathModel.Target(inertial, time);

        if (ModifierPathModel.BreaksAt(in drive, velocities[index].Length(),
                hold && onFloor) && !broke[index])
        {
            broke[index] = true;
            breaks[index] = time;
        }

        Vector3 accel = spring * (target - positions[index][step])
            - damping * velocities[index];
        // A hold on the floor drives only horizontally. Otherwise a constant 9.81 upward, the
        // value of standard gravity, is added.
        return hold && onFloor
            ? new Vector3(accel.X, 0f, accel.Z)
            : accel + new Vector3(0f, 9.81f, 0f);
    }
#endif

    /// <summary>
    /// Rotational PD toward the flick's target rotation, scaled by the
    /// body's mass.
    /// </summary>
#if REPEATED_COPY // built from PathScene2.cs
    private static Vector3 Torque(PathStructure2 structure, Quaternion rotation, Vector3 spin)
    {
        if (structure.Flick is not { } drive || drive.TargetRotation is not { } target
            || structure.Inertia <= 0f) return Vector3.Zero;
        // Torque scales as (mass/300)^1.5: 300 kg gives 1 and 75 kg gives 0.125.
        float scale = MathF.Pow(structure.Mass / 300f, 1.5f);
        Vector3 error = RotationVector(Quaternion.Normalize(target) * Quaternion.Conjugate(rotation));
        return (scale * drive.ForceScale)
            * (TorqueSpring * error - TorqueDamper * spin)
            / structure.Inertia;
    }
#endif

#if REPEATED_COPY // built from PathScene2.cs
    private static Vector3 RotationVector(Quaternion q)
    {
        q = Quaternion.Normalize(q);
        // Flipping to W ≥ 0 picks the shorter arc, so the angle never exceeds π.
        if (q.W < 0f) q = new Quaternion(-q.X, -q.Y, -q.Z, -q.W);
        Vector3 axis = new(q.X, q.Y, q.Z);
        float length = axis.Length();
        // Near identity the axis is undefined, so zero is returned. A 90° turn about Y, (0,
        // 0.7071, 0, 0.7071), gives π/2 along Y.
        return length < 1e-6f ? Vector3.Zero
            : axis / length * (2f * MathF.Atan2(length, q.W));
    }
#endif

#if REPEATED_COPY // built from PathScene2.cs
    private static Quaternion Integrate(
        Quaternion rotation, Vector3 spin, float dt)
    {
        float angle = spin.Length();
        return angle < 1e-6f ? rotation
            : Quaternion.Normalize(Quaternion.CreateFromAxisAngle(spin / angle, angle * dt) * rotation);
    }
#endif

#if REPEATED_COPY // built from PathScene2.cs
    public static float LowestOffset(PathStructure2 structure, Quaternion rotation)
    {
        Matrix4x4 m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        if (structure.Hull is { } hull)
        {
            float offset = 0f;
            foreach (Vector3 p in hull.Points)
                offset = MathF.Max(offset, -(m.M12 * p.X + m.M22 * p.Y + m.M32 * p.Z));
            return offset;
        }
        if (structure.Sphere) return structure.HalfExtents.X;
        Vector3 h = structure.HalfExtents;
        // Box support depth below the centre. With no rotation this reduces to h.Y.
        return MathF.Abs(m.M12) * h.X + MathF.Abs(m.M22) * h.Y + MathF.Abs(m.M32) * h.Z;
    }
#endif

    /// <summary>
    /// The sample time seconds·sample/(samples−1) is divided by the 0.02 s step. With 2 s and 5
    /// samples, sample 1 sits at 0.5 s, which is step 25. A single sample always maps to step 0.
    /// </summary>
    private static int Index(int sample, int samples, float seconds, int steps) =>
        Math.Clamp((int)MathF.Round((samples > 1 ? seconds * sample / (samples - 1) : 0f)
            / ContactDistance), 0, steps);

    private static float Threshold(PathStructure2 structure) =>
        new PlayerCapsule(Vector3.Zero, 0.6125f, PlayerRadius).Radius
            + 1.1f * structure.ContactExtent;

#if REPEATED_COPY // built from PathScene2.cs
    private static float Distance(Vector3 player, Vector3 structure)
    {
        PlayerCapsule capsule = new(player, 0.6125f, PlayerRadius);
        // Distance runs to the nearest point on the capsule's vertical axis segment.
        float along = Math.Clamp(structure.Y - capsule.Center.Y,
            -capsule.HalfLength, capsule.HalfLength);
        return (structure - new Vector3(capsule.Center.X, capsule.Center.Y + along,
            capsule.Center.Z)).Length();
    }
#endif

    /// <summary>
    /// Box extents whose rotated bounds match the measured world extents.
    /// Zero rotation returns the measured extents; degenerate cases fall back
    /// to the smallest measured extent.
    /// </summary>
    public static Vector3 EstimateHalfExtents(Quaternion rotation, Vector3 extents)
    {
        Matrix4x4 m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        float a = MathF.Abs(m.M11), b = MathF.Abs(m.M21), c = MathF.Abs(m.M31);
        float d = MathF.Abs(m.M12), e = MathF.Abs(m.M22), f = MathF.Abs(m.M32);
        float g = MathF.Abs(m.M13), h = MathF.Abs(m.M23), i = MathF.Abs(m.M33);
        float determinant = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        float smallest = MathF.Min(extents.X, MathF.Min(extents.Y, extents.Z));
        // The absolute rotation matrix becomes singular at some angles. At 45° about Y the
        // determinant is 0, so the smallest measured extent is returned instead.
        if (MathF.Abs(determinant) < 0.05f) return new Vector3(smallest);
        // Cramer's rule solves world extents = |R| · half extents for the half extents.
        float x = (extents.X * (e * i - f * h) - b * (extents.Y * i - f * extents.Z)
            + c * (extents.Y * h - e * extents.Z)) / determinant;
        float y = (a * (extents.Y * i - f * extents.Z) - extents.X * (d * i - f * g)
            + c * (d * extents.Z - extents.Y * g)) / determinant;
        float z = (a * (e * extents.Z - extents.Y * h) - b * (d * extents.Z - extents.Y * g)
            + extents.X * (d * h - e * g)) / determinant;
        // Solutions at or below 0.05 m, including negative ones from noisy extents, fall back the
        // same way.
        return x <= 0.05f || y <= 0.05f || z <= 0.05f ? new Vector3(smallest)
            : new Vector3(x, y, z);
    }

    private static PathFloor? ResolveFloor(Vector3 lowestPoint, ref RunContext c)
    {
        if (c.world is null) return null;
        // The probe starts StepHeight above the lowest point, so ledges up to 0.35 m higher still
        // count as floor.
        Vector3 probe = lowestPoint + new Vector3(0f, StepHeight, 0f);
        // Keys use 0.1 m cells in X and Z and half-metre bands in height. Point (0.37, 1.1, −0.05)
        // maps to (3, 2, −1). Misses are cached as null too.
        var cacheKey = ((int)MathF.Floor(probe.X / FloorCellMeters),
            (int)MathF.Floor(probe.Z / FloorCellMeters),
            (int)MathF.Round(probe.Y * 2f));
        if (!c.cache.TryGetValue(cacheKey, out PathFloor? hit))
            c.cache[cacheKey] = hit = c.world.FloorBelow(probe);
        return hit;
    }

    private static PathFloor? ResolveFloor(
        PathStructure2 structure, Vector3 center, Quaternion rotation, ref RunContext c) =>
        ResolveFloor(center - new Vector3(0f, LowestOffset(structure, rotation), 0f), ref c);

    private static bool Blocked(
        PathStructure2 structure, Vector3 center, Quaternion rotation, ref RunContext c) =>
        c.world?.Blocked(center + new Vector3(0f, StepHeight, 0f), rotation,
            structure.HalfExtents * WallShrink,
            structure.Sphere ? PathShape.Sphere : PathShape.Box) ?? false;

    private static bool Blocked(Vector3 center, ref RunContext c) =>
        c.world?.Blocked(center + new Vector3(0f, StepHeight, 0f), Quaternion.Identity,
            new Vector3(PlayerRadius, PlayerHalfLength, PlayerRadius) * WallShrink,
            PathShape.Capsule) ?? false;
}

/// <summary>Convex hull points with their bounding radius.</summary>
internal sealed partial class PathHull
{
#if REPEATED_COPY // built from PathHull.cs
    private ConvexShape? shape;
#endif

    public PathHull(Vector3[] points)
    {
        Points = points;
        float radius = 0f;
        // Radius is measured from the origin, so points must be relative to the body's centre.
        foreach (Vector3 p in points) radius = MathF.Max(radius, p.Length());
        Radius = radius;
    }

#if REPEATED_COPY // built from PathHull.cs
    public Vector3[] Points { get; }
#endif
#if REPEATED_COPY // built from PathHull.cs
    public float Radius { get; }
#endif

    /// <summary>
    /// Convex shape and inertia, derived once on first use.
    /// Points are never rewritten.
    /// </summary>
#if REPEATED_COPY // built from PathHull.cs
    public ConvexShape Shape => shape ??= ConvexShape.FromHull(this);
#endif
}
