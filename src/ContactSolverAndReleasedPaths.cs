/*
 * Holds three pieces of a physics prediction. ContactSolver is an impulse-based contact solver:
 * the caller fills per-body velocity, mass and inertia arrays, adds one patch per contact
 * manifold, and Solve iterates normal, friction and position-correction rows, then keeps the
 * impulses so the next step can warm-start. StructureHulls caches hulls per mesh and scale.
 * ReleasedPredictor steps a proxy body in a separate PredictionScene to build a sampled path for
 * each tracked structure, extends it lazily under a per-frame time budget, and restarts it when
 * the live body drifts from it. ReleasedPaths copies those paths into PathOutputs and finds when a
 * structure reaches the player's capsule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppRUMBLE.MoveSystem;

namespace RumbleFlightTrainer
{
    using System.Numerics;

    /// <summary>
    /// Bodies are indices into the parallel public arrays, and a negative index A stands for a side
    /// that receives no impulse. Each step is Resize, then Begin, then AddPatch for each manifold,
    /// then Solve. Reset clears the warm-start memory.
    /// </summary>
    internal sealed class ContactSolver
    {
        /// <summary>
        /// All seven passes solve velocity rows, and the first six also solve position rows.
        /// </summary>
        public const int Iterations = 7;
        public const int PositionIterations = 6;
        /// <summary>
        /// With penetration 0.012, Slop 0.002 and dt 0.02, the position target is 0.8 * 0.01 / 0.02
        /// = 0.4, below the MaxDepenetrationVelocity cap.
        /// </summary>
        private const float Baumgarte = 0.8f;
        private const float Slop = 0.002f;
        public const float MaxDepenetrationVelocity = 10f;
        /// <summary>
        /// This is 0.02 squared, so a new contact point reuses an old impulse only when it lies
        /// within 2 cm of it in B's local frame.
        /// </summary>
        private const float MatchDistanceSquared = 0.0004f;
        private int normalCount;
        private int frictionCount;
        private int patchCount;
        /// <summary>
        /// Normal rows are warm-started only when the contact separation is below 5 mm.
        /// </summary>
        private const float ContactSolverWarmGap = 0.005f;
        /// <summary>
        /// Holds one patch's impulses from the last Solve. The arrays fit four normal points and
        /// two friction anchors, and Remember writes NormalCount and FrictionCount / 2 entries into
        /// them.
        /// </summary>
        private sealed class Remembered
        {
            public int Normals;
            public int Anchors;
            public readonly Vector3[] NormalPoints = new Vector3[4];
            public readonly float[] NormalImpulses = new float[4];
            public readonly Vector3[] AnchorPoints = new Vector3[2];
            public readonly Vector3[] AnchorImpulses = new Vector3[2];
        }

        /// <summary>
        /// Maps a patch Key to its remembered impulses. Entries that are dropped go onto spare so
        /// they can be reused instead of allocated again.
        /// </summary>
        private readonly Dictionary<long, Remembered> previous = new();
        private readonly Stack<Remembered> spare = new();
        /// <summary>
        /// One contact between a body pair, given as index ranges into the normals and frictions
        /// arrays.
        /// </summary>
        private struct Patch
        {
            public int NormalFirst;
            public int NormalCount;
            public int FrictionFirst;
            public int FrictionCount;
            public float StaticFriction;
            public float DynamicFriction;
            /// <summary>
            /// Set during Solve once a friction row exceeds the static limit. After that, the patch
            /// uses the dynamic coefficient for the rest of that Solve.
            /// </summary>
            public bool Broken;
            /// <summary>
            /// Built as (a + 1) shifted left 32, OR b as uint. For a = -1 and b = 3 the key is 3;
            /// for a = 0 and b = 3 it is 0x1_0000_0003.
            /// </summary>
            public long Key;
        }

        /// <summary>
        /// One scalar constraint along Direction. The Jacobian fields hold r × Direction, the Turn
        /// fields hold the inverse inertia times that Jacobian, and Mass is the effective mass
        /// along the constraint.
        /// </summary>
        private struct Row
        {
            public int A;
            public int B;
            public int Patch;
            public Vector3 Ra;
            public Vector3 Rb;
            public Vector3 Direction;
            public Vector3 JacobianA;
            public Vector3 JacobianB;
            public Vector3 TurnA;
            public Vector3 TurnB;
            public float InverseMassA;
            public float InverseMassB;
            public float Mass;
            /// <summary>
            /// Target is the lowest allowed relative speed of B against A along Direction; negative
            /// values mean approaching. PositionTarget is the same kind of value for the
            /// position-correction pass.
            /// </summary>
            public float Target;
            public float PositionTarget;
            public float Impulse;
            public float PositionImpulse;
            /// <summary>
            /// The contact point in B's local frame. AddPatch compares it with remembered points to
            /// match warm-start impulses.
            /// </summary>
            public Vector3 Local;
        }

        private Row[] normals = new Row[64];
        private Row[] frictions = new Row[64];
        private Patch[] patches = new Patch[16];
        /// <summary>
        /// Solve changes Velocity and Spin in place, so the caller reads the solved velocities back
        /// from these arrays.
        /// </summary>
        public Vector3[] Velocity = Array.Empty<Vector3>(), Spin = Array.Empty<Vector3>();
        /// <summary>
        /// Pseudo-velocities from position correction. Begin clears them, and they never feed into
        /// Velocity or Spin.
        /// </summary>
        public Vector3[] PositionVelocity = Array.Empty<Vector3>(), PositionSpin = Array.Empty<Vector3>();
        public float[] InverseMass = Array.Empty<float>();
        public Matrix3[] InverseInertia = Array.Empty<Matrix3>();
        public bool[] TouchesFloor = Array.Empty<bool>();
        /// <summary>
        /// Returns every remembered entry to the pool, so the next AddPatch finds nothing to
        /// warm-start from.
        /// </summary>
        public void Reset()
        {
            foreach (Remembered remembered in previous.Values)
                spare.Push(remembered);
            previous.Clear();
            normalCount = frictionCount = patchCount = 0;
        }

        /// <summary>
        /// Reallocates only when the body count changes. The new arrays start zeroed, so the caller
        /// must fill them again; the same count keeps the old contents.
        /// </summary>
        public void Resize(int bodies)
        {
            if (Velocity.Length == bodies)
                return;
            Velocity = new Vector3[bodies];
            Spin = new Vector3[bodies];
            PositionVelocity = new Vector3[bodies];
            PositionSpin = new Vector3[bodies];
            InverseMass = new float[bodies];
            InverseInertia = new Matrix3[bodies];
            TouchesFloor = new bool[bodies];
        }

        /// <summary>
        /// Clears this step's rows and pseudo-velocities. TouchesFloor is recomputed by the
        /// AddPatch calls that follow.
        /// </summary>
        public void Begin()
        {
            normalCount = frictionCount = patchCount = 0;
            Array.Clear(PositionVelocity);
            Array.Clear(PositionSpin);
            Array.Clear(TouchesFloor);
        }

        public int PatchCount => patchCount;
        public void AddPatch(int a, int b, Vector3 centreA, Vector3 centreB, Quaternion rotationB,
            Manifold manifold, PathMaterial material, float bounceThreshold, float dt)
        {
            // An empty manifold adds nothing. This also keeps the centroid division below from
            // dividing by zero.
            if (manifold.Count == 0)
                return;
            Vector3 normal = manifold.Normal;
            if (patchCount == patches.Length)
                Array.Resize(ref patches, patchCount * 2);
            Patch patch = new()
            {
                NormalFirst = normalCount,
                NormalCount = manifold.Count,
                FrictionFirst = frictionCount,
                StaticFriction = material.StaticFriction,
                DynamicFriction = material.DynamicFriction,
                Key = (((long)(a + 1)) << 32) | (uint)b
            };
            // remembered stays null when this pair had no patch in the last Solve.
            previous.TryGetValue(patch.Key, out Remembered remembered);
            Quaternion inverseB = Quaternion.Conjugate(rotationB);
            // Restitution is chosen once per patch from the fastest approaching point. With
            // approach speeds 0.5 and 2.0 and a threshold of 1, the whole patch uses Bounciness.
            float restitutionSpeed = 0;
            for (int i = 0; i < manifold.Count; i++)
            {
                Vector3 p = manifold.Points[i];
                float approach = -Vector3.Dot(RelativeVelocity(a, b, p - centreA, p - centreB), normal);
                restitutionSpeed = MathF.Max(restitutionSpeed, approach);
            }
            float restitution = restitutionSpeed > bounceThreshold ? material.Bounciness : 0;
            for (int i = 0; i < manifold.Count; i++)
            {
                Vector3 point = manifold.Points[i];
                float separation = manifold.Separations[i];
                Row row = MakeRow(a, b, point - centreA, point - centreB, normal, patchCount);
                float approach = -Vector3.Dot(RelativeVelocity(a, b, row.Ra, row.Rb), normal);
                // A positive gap allows closing exactly that gap in one step. Separation 0.01 with
                // dt 0.02 gives a Target of -0.5, so B may still approach at 0.5 m/s.
                row.Target = separation > 0 ? -separation / dt : 0;
                // Bounce applies only to points that touch within Slop and whose own approach
                // speed beats the threshold.
                if (restitution > 0 && separation <= Slop && approach > bounceThreshold)
                    row.Target = MathF.Max(row.Target, restitution * approach);
                // Only penetration deeper than Slop gets a position target, and it is capped at
                // MaxDepenetrationVelocity.
                row.PositionTarget = separation < -Slop
                    ? MathF.Min(Baumgarte * (-separation - Slop) / dt, MaxDepenetrationVelocity)
                    : 0;
                row.Local = Vector3.Transform(point - centreB, inverseB);
                // The first remembered point within the match distance supplies the starting
                // impulse.
                if (remembered != null && separation < ContactSolverWarmGap)
                    for (int n = 0; n < remembered.Normals; n++)
                        if ((remembered.NormalPoints[n] - row.Local).LengthSquared() < MatchDistanceSquared)
                        {
                            row.Impulse = remembered.NormalImpulses[n];
                            break;
                        }
                if (normalCount == normals.Length)
                    Array.Resize(ref normals, normalCount * 2);
                normals[normalCount++] = row;
                // When the other side is the negative index, contacts within 1 cm mark body B in
                // TouchesFloor.
                if (a < 0 && separation <= 0.01f)
                    TouchesFloor[b] = true;
            }
            // Friction uses the first two manifold points as anchors only when they are more than
            // 1 cm apart (1e-4 is 0.01 squared); otherwise it uses just the first point.
            int anchors = manifold.Count >= 2 && (manifold.Points[1] - manifold.Points[0]).LengthSquared() > 1e-4f
                ? 2
                : 1;
            Vector3 centroid = Vector3.Zero;
            for (int i = 0; i < manifold.Count; i++)
                centroid += manifold.Points[i];
            centroid /= manifold.Count;
            // Using the sliding direction at the centroid as the tangent lines the first friction
            // row up against the current slide. Below 1 mm/s of slide it falls back to any
            // perpendicular of the normal.
            Vector3 slide = RelativeVelocity(a, b, centroid - centreA, centroid - centreB);
            slide -= normal * Vector3.Dot(slide, normal);
            Vector3 tangent = slide.LengthSquared() > 1e-6f
                ? Vector3.Normalize(slide)
                : Vector3.Normalize(ConvexShape.Perpendicular(normal));
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            for (int i = 0; i < anchors; i++)
            {
                Vector3 point = manifold.Points[i];
                // Checks for room for both rows of the anchor at once.
                if (frictionCount + 2 > frictions.Length)
                    Array.Resize(ref frictions, frictions.Length * 2);
                Row f0 = MakeRow(a, b, point - centreA, point - centreB, tangent, patchCount);
                Row f1 = MakeRow(a, b, point - centreA, point - centreB, bitangent, patchCount);
                f1.Local = f0.Local = Vector3.Transform(point - centreB, inverseB);
                if (remembered != null)
                    for (int n = 0; n < remembered.Anchors; n++)
                        if ((remembered.AnchorPoints[n] - f0.Local).LengthSquared() < MatchDistanceSquared)
                        {
                            // Anchor impulses are stored as world vectors and projected onto the
                            // new tangent and bitangent. This keeps warm starting working when the
                            // tangent basis rotates between steps.
                            f0.Impulse = Vector3.Dot(remembered.AnchorImpulses[n], tangent);
                            f1.Impulse = Vector3.Dot(remembered.AnchorImpulses[n], bitangent);
                            break;
                        }
                frictions[frictionCount++] = f0;
                frictions[frictionCount++] = f1;
            }
            // This always equals twice the number of anchors, and Remember relies on that.
            patch.FrictionCount = frictionCount - patch.FrictionFirst;
            patches[patchCount++] = patch;
        }

        /// <summary>
        /// Effective mass is 1 / (invMassB + J_B·I_B⁻¹J_B, plus the same terms for A when A ≥ 0). A
        /// near-zero denominator gives Mass 0, and Solve skips rows with that Mass.
        /// </summary>
        private Row MakeRow(int a, int b, Vector3 ra, Vector3 rb, Vector3 direction, int patch)
        {
            Row row = new()
            {
                A = a,
                B = b,
                Ra = ra,
                Rb = rb,
                Direction = direction,
                Patch = patch,
                InverseMassB = InverseMass[b],
                JacobianB = Vector3.Cross(rb, direction)
            };
            row.TurnB = InverseInertia[b].Times(row.JacobianB);
            float denominator = row.InverseMassB + Vector3.Dot(row.JacobianB, row.TurnB);
            if (a >= 0)
            {
                row.InverseMassA = InverseMass[a];
                row.JacobianA = Vector3.Cross(ra, direction);
                row.TurnA = InverseInertia[a].Times(row.JacobianA);
                denominator += row.InverseMassA + Vector3.Dot(row.JacobianA, row.TurnA);
            }
            row.Mass = denominator > 1e-9f ? 1f / denominator : 0;
            return row;
        }

        /// <summary>
        /// Gives B's velocity minus A's along Direction, counting spin through the Jacobian. For a
        /// negative A only B counts.
        /// </summary>
        private float Speed(in Row row)
        {
            float value = Vector3.Dot(row.Direction, Velocity[row.B]) + Vector3.Dot(row.JacobianB, Spin[row.B]);
            if (row.A >= 0) value -= Vector3.Dot(row.Direction, Velocity[row.A]) + Vector3.Dot(row.JacobianA, Spin[row.A]);
            return value;
        }

        private float PositionSpeed(in Row row)
        {
            float value = Vector3.Dot(row.Direction, PositionVelocity[row.B]) + Vector3.Dot(row.JacobianB, PositionSpin[row.B]);
            if (row.A >= 0) value -= Vector3.Dot(row.Direction, PositionVelocity[row.A]) + Vector3.Dot(row.JacobianA, PositionSpin[row.A]);
            return value;
        }

        /// <summary>
        /// Velocity of the contact point on B relative to the point on A, including the spin × r
        /// terms.
        /// </summary>
        private Vector3 RelativeVelocity(int a, int b, Vector3 ra, Vector3 rb)
        {
            Vector3 value = Velocity[b] + Vector3.Cross(Spin[b], rb);
            if (a >= 0) value -= Velocity[a] + Vector3.Cross(Spin[a], ra);
            return value;
        }

        /// <summary>
        /// Adds the impulse to B along Direction and subtracts it from A, each scaled by its
        /// inverse mass and inverse inertia.
        /// </summary>
        private void Apply(in Row row, float impulse)
        {
            Velocity[row.B] += row.Direction * (impulse * row.InverseMassB);
            Spin[row.B] += row.TurnB * impulse;
            if (row.A >= 0)
            {
                Velocity[row.A] -= row.Direction * (impulse * row.InverseMassA);
                Spin[row.A] -= row.TurnA * impulse;
            }
        }

        private void ApplyPosition(in Row row, float impulse)
        {
            PositionVelocity[row.B] += row.Direction * (impulse * row.InverseMassB);
            PositionSpin[row.B] += row.TurnB * impulse;
            if (row.A >= 0)
            {
                PositionVelocity[row.A] -= row.Direction * (impulse * row.InverseMassA);
                PositionSpin[row.A] -= row.TurnA * impulse;
            }
        }

        public void Solve()
        {
            // Warm start: last step's accumulated impulses are applied before any pass, and each
            // row's Impulse already holds them.
            for (int i = 0; i < normalCount; i++)
                if (normals[i].Impulse != 0) Apply(normals[i], normals[i].Impulse);
            for (int i = 0; i < frictionCount; i++)
                if (frictions[i].Impulse != 0) Apply(frictions[i], frictions[i].Impulse);
            for (int pass = 0; pass < Iterations; pass++)
            {
                bool includePosition = pass < PositionIterations;
                for (int p = 0; p < patchCount; p++)
                {
                    ref Patch patch = ref patches[p];
                    // Sums this pass's normal impulses over the patch. Every friction row of the
                    // patch uses the sum for its limit, which is why normals are solved first.
                    float normalSum = 0;
                    for (int i = patch.NormalFirst; i < patch.NormalFirst + patch.NormalCount; i++)
                    {
                        ref Row row = ref normals[i];
                        if (row.Mass <= 0) continue;
                        float speed = Speed(row);
                        float delta = row.Mass * (row.Target - speed);
                        // The accumulated impulse is clamped at zero so contacts only push. With
                        // Impulse 2 and delta -3 the total becomes 0, and -2 is applied.
                        float total = MathF.Max(0, row.Impulse + delta);
                        delta = total - row.Impulse;
                        row.Impulse = total;
                        if (delta != 0) Apply(row, delta);
                        normalSum += total;
                        // Same clamped scheme, but it writes to the pseudo-velocities, so
                        // correcting penetration adds no real velocity.
                        if (includePosition && row.PositionTarget > 0)
                        {
                            float positionSpeed = PositionSpeed(row);
                            float positionDelta = row.Mass * (row.PositionTarget - positionSpeed);
                            float positionTotal = MathF.Max(0, row.PositionImpulse + positionDelta);
                            positionDelta = positionTotal - row.PositionImpulse;
                            row.PositionImpulse = positionTotal;
                            if (positionDelta != 0) ApplyPosition(row, positionDelta);
                        }
                    }
                    for (int i = patch.FrictionFirst; i < patch.FrictionFirst + patch.FrictionCount; i++)
                    {
                        ref Row row = ref frictions[i];
                        if (row.Mass <= 0) continue;
                        // Friction is a per-axis box whose limit is the coefficient times the
                        // patch's normal sum.
                        float coefficient = patch.Broken ? patch.DynamicFriction : patch.StaticFriction;
                        float limit = coefficient * normalSum;
                        float speed = Speed(row);
                        // This is the accumulated impulse that would stop sliding along this row.
                        float impulse = row.Impulse - row.Mass * speed;
                        if (MathF.Abs(impulse) > limit)
                        {
                            // With static 0.6, dynamic 0.4 and a normal sum of 10, an impulse of 7
                            // exceeds 6. The patch breaks and the impulse is clamped to ±4.
                            if (!patch.Broken)
                            {
                                patch.Broken = true;
                                limit = patch.DynamicFriction * normalSum;
                            }
                            impulse = Math.Clamp(impulse, -limit, limit);
                        }
                        float delta = impulse - row.Impulse;
                        row.Impulse = impulse;
                        if (delta != 0) Apply(row, delta);
                    }
                }
            }
            // Runs after all passes so the next step's AddPatch can warm-start from the final
            // impulses.
            Remember();
        }

        /// <summary>
        /// Rebuilds the memory from this step's patches only, so pairs not in contact now are
        /// forgotten. A later patch with the same Key replaces an earlier one.
        /// </summary>
        private void Remember()
        {
            foreach (Remembered remembered in previous.Values)
                spare.Push(remembered);
            previous.Clear();
            for (int p = 0; p < patchCount; p++)
            {
                ref Patch patch = ref patches[p];
                Remembered remembered = spare.Count > 0
                    ? spare.Pop()
                    : new Remembered();
                remembered.Normals = patch.NormalCount;
                for (int i = 0; i < patch.NormalCount; i++)
                {
                    remembered.NormalPoints[i] = normals[patch.NormalFirst + i].Local;
                    remembered.NormalImpulses[i] = normals[patch.NormalFirst + i].Impulse;
                }
                // Each anchor has two consecutive rows, tangent then bitangent, as AddPatch stores
                // them.
                remembered.Anchors = patch.FrictionCount / 2;
                for (int i = 0; i < remembered.Anchors; i++)
                {
                    Row t0 = frictions[patch.FrictionFirst + 2 * i];
                    Row t1 = frictions[patch.FrictionFirst + 2 * i + 1];
                    remembered.AnchorPoints[i] = t0.Local;
                    remembered.AnchorImpulses[i] = t0.Direction * t0.Impulse + t1.Direction * t1.Impulse;
                }
                previous[patch.Key] = remembered;
            }
        }

        /// <summary>
        /// Lists the body pairs of patches where both sides are dynamic. Each patch has at least
        /// one normal row because AddPatch skips empty manifolds.
        /// </summary>
        public void CopyLinks(List<(int, int)> into)
        {
            into.Clear();
            for (int p = 0; p < patchCount; p++)
            {
                Row row = normals[patches[p].NormalFirst];
                if (row.A >= 0)
                    into.Add((row.A, row.B));
            }
        }
    }
    /// <summary>
    /// Hulls are cached per mesh name and scale, with the scale rounded to thousandths.
    /// </summary>
    internal static class StructureHulls
    {
        private static readonly Dictionary<(string Mesh, int X, int Y, int Z), PathHull> Cache = new();
        public static PathHull Get(string meshName, Vector3 scale, IEnumerable<Vector3> points)
        {
            var key = (meshName,
                (int)MathF.Round(scale.X * 1000),
                (int)MathF.Round(scale.Y * 1000),
                (int)MathF.Round(scale.Z * 1000));
            if (Cache.TryGetValue(key, out PathHull value))
                return value;
            // Points that round to the same 1/5000 grid cell keep only the first one seen.
            HashSet<(int, int, int)> seen = new();
            List<Vector3> unique = new();
            foreach (Vector3 point in points)
                if (seen.Add(((int)MathF.Round(point.X * 5000), (int)MathF.Round(point.Y * 5000), (int)MathF.Round(point.Z * 5000))))
                    unique.Add(point);
            // Fewer than four distinct points returns null without caching, so the next call for
            // this key does the work again.
            if (unique.Count < 4)
                return null;
            PathHull hull = new(unique.ToArray());
            Cache[key] = hull;
            // Reads Shape on a thread-pool task and throws away both the result and any exception,
            // so whatever that getter computes starts before the caller uses it.
            System.Threading.Tasks.Task.Run(() => { try { _ = hull.Shape; } catch { } });
            return hull;
        }
    }
}

namespace RumbleFlightTrainer
{
    using UnityEngine;

    /// <summary>
    /// For each structure, keeps centre-of-mass, rotation and velocity samples spaced Dt apart from
    /// a start fixed time. Missing samples are filled by stepping a proxy in PredictionScene.
    /// </summary>
    internal sealed class ReleasedPredictor : IDisposable
    {
        public const float Dt = 0.02f;
        /// <summary>
        /// A drift past 12 cm or 12 degrees between the live body and the path counts as
        /// divergence.
        /// </summary>
        private const float PositionTolerance = 0.12f;
        private const float RotationToleranceDegrees = 12f;
        /// <summary>
        /// Time allowed for stepping within one rendered frame, measured from the first Ready call
        /// of that frame.
        /// </summary>
        private const float BudgetMicros = 900f;
        private const int MaxEntries = 8;
        private const float LeadSeconds = 0.3f;
        /// <summary>
        /// 400 steps of 0.02 s cap a path at 8 seconds.
        /// </summary>
        private const int MaxSteps = 400;

        /// <summary>
        /// Sample k of each list is the state at StartFixed + k * Dt, and Steps counts the
        /// intervals between samples.
        /// </summary>
        private sealed class Entry
        {
            public Structure Source;
            public double StartFixed;
            public readonly List<Vector3> Com = new();
            public readonly List<Quaternion> Rot = new();
            public readonly List<Vector3> Vel = new();
            public PredictionState Start, Last;
            /// <summary>
            /// Offset from the centre of mass to the body position in body space, used to rebuild
            /// Position for Last.
            /// </summary>
            public Vector3 OriginInBody;
            public int LastSeenFrame;
            public double LastRestart;
            public int Steps => Com.Count - 1;
        }

        private readonly Dictionary<int, Entry> entries = new();
        private readonly MelonLoader.MelonLogger.Instance logger;
        private PredictionScene scene;
        /// <summary>
        /// Becomes true after a scene failure or exception, and from then on every query returns
        /// false. Dispose does not reset it.
        /// </summary>
        private bool unavailable;
        private int frame = -1;
        private long frameStart;

        public ReleasedPredictor(MelonLoader.MelonLogger.Instance logger)
        {
            this.logger = logger;
        }

        public static ReleasedPredictor Active { get; set; }
        public int Restarts { get; private set; }
        public int TrackedCount => entries.Count;

        public void Dispose()
        {
            entries.Clear();
            scene?.Dispose();
            scene = null;
            if (Active == this)
                Active = null;
        }

        /// <summary>
        /// Drops entries whose structure is destroyed or inactive, or that have gone unqueried for
        /// more than 90 frames. Keys are collected first because the dictionary cannot change while
        /// it is enumerated.
        /// </summary>
        private void Prune()
        {
            if (entries.Count == 0)
                return;
            List<int> stale = null;
            foreach (KeyValuePair<int, Entry> pair in entries)
                if (pair.Value.Source == null
                    || !pair.Value.Source.gameObject.activeInHierarchy
                    || Time.frameCount - pair.Value.LastSeenFrame > 90)
                    (stale ??= new List<int>()).Add(pair.Key);
            if (stale != null)
                foreach (int key in stale)
                    entries.Remove(key);
        }

        /// <summary>
        /// Offsets are relative to the predicted centre of mass at the current time. With seconds 2
        /// and samples 5 the times are now plus 0, 0.5, 1, 1.5 and 2. The arrays must hold at least
        /// samples entries.
        /// </summary>
        public bool TryGetPath(Structure structure, float seconds, int samples, Vector3[] offsets, Quaternion[] rotations)
        {
            if (!Ready(structure, seconds, out Entry entry, out double elapsed))
                return false;
            Vector3 start = SampleCom(entry, elapsed);
            for (int i = 0; i < samples; i++)
            {
                double time = elapsed + (samples > 1 ? seconds * i / (samples - 1) : 0f);
                offsets[i] = SampleCom(entry, time) - start;
                rotations[i] = SampleRot(entry, time);
            }
            return true;
        }

        public bool TryGetPose(Structure structure, float ahead, out Vector3 com, out Quaternion rotation, out Vector3 velocity)
        {
            com = default;
            rotation = Quaternion.identity;
            velocity = default;
            if (!Ready(structure, ahead, out Entry entry, out double elapsed))
                return false;
            double at = elapsed + ahead;
            com = SampleCom(entry, at);
            rotation = SampleRot(entry, at);
            velocity = SampleVel(entry, at);
            return true;
        }

        /// <summary>
        /// The 1e-4 margin keeps the end point despite float build-up; seconds 1 with step 0.25
        /// gives five poses.
        /// </summary>
        public bool TryGetPoses(Structure structure, float seconds, float step,
            List<(Vector3 Com, Quaternion Rotation, Vector3 Velocity)> poses)
        {
            poses.Clear();
            if (!Ready(structure, seconds, out Entry entry, out double elapsed))
                return false;
            for (float time = 0; time <= seconds + 1e-4f; time += step)
                poses.Add((SampleCom(entry, elapsed + time), SampleRot(entry, elapsed + time),
                    SampleVel(entry, elapsed + time)));
            return true;
        }

        /// <summary>
        /// Returns true only when the path, after any extension this call, covers elapsed +
        /// seconds.
        /// </summary>
        private bool Ready(Structure structure, float seconds, out Entry entry, out double elapsed)
        {
            entry = null;
            elapsed = 0;
            if (unavailable || structure == null)
                return false;
            // The first call in a frame starts that frame's budget clock and prunes stale entries.
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                frameStart = Stopwatch.GetTimestamp();
                Prune();
            }
            Rigidbody body = structure.Rigidbody;
            if (body == null || body.isKinematic || structure.PhysicsFrozen || structure.IsInPool)
                return false;
            int id = structure.GetInstanceID();
            double now = Time.fixedTimeAsDouble;
            PredictionState live = new(body.position, body.rotation, body.worldCenterOfMass,
                body.linearVelocity, body.angularVelocity);
            if (!entries.TryGetValue(id, out entry))
            {
                // When eight entries are tracked, new structures get no prediction until pruning
                // frees a slot.
                if (entries.Count >= MaxEntries)
                    return false;
                entries[id] = entry = new Entry { Source = structure };
                Restart(entry, live, body, now);
            }
            entry.LastSeenFrame = Time.frameCount;
            elapsed = now - entry.StartFixed;
            // A path that has run past its end is restarted. A negative elapsed keeps the entry,
            // and sampling clamps it to the first sample.
            if (elapsed < 0 || entry.Steps * Dt < elapsed)
            {
                if (elapsed > entry.Steps * Dt)
                {
                    Restart(entry, live, body, now);
                    elapsed = 0;
                }
            }
            else if ((SampleCom(entry, elapsed) - live.Com).sqrMagnitude > PositionTolerance * PositionTolerance
                || Quaternion.Angle(SampleRot(entry, elapsed), live.Rotation) > RotationToleranceDegrees)
                if (now - entry.LastRestart > 0.1)
                {
                    Restarts++;
                    Restart(entry, live, body, now);
                    elapsed = 0;
                }
            // With elapsed 0.1 and seconds 1, the target is ceil(1.4 / 0.02) = 70 steps, capped at
            // MaxSteps.
            int target = Math.Min(MaxSteps, (int)Math.Ceiling((elapsed + seconds + LeadSeconds) / Dt));
            Advance(entry, target);
            // Can stay false while the budget or the cap limits stepping; later frames keep
            // extending the path.
            return entry.Steps * Dt >= elapsed + seconds;
        }

        /// <summary>
        /// Resets the path to the live state as its single sample.
        /// </summary>
        private void Restart(Entry entry, PredictionState live, Rigidbody body, double now)
        {
            entry.StartFixed = now;
            entry.LastRestart = now;
            entry.Start = entry.Last = live;
            entry.OriginInBody = Quaternion.Inverse(live.Rotation) * (live.Position - live.Com);
            entry.Com.Clear();
            entry.Rot.Clear();
            entry.Vel.Clear();
            entry.Com.Add(live.Com);
            entry.Rot.Add(live.Rotation);
            entry.Vel.Add(live.Velocity);
        }

        private void Advance(Entry entry, int target)
        {
            if (entry.Steps >= target)
                return;
            // No stepping happens once this frame's budget is spent.
            if (Elapsed() > BudgetMicros)
                return;
            try
            {
                scene ??= new PredictionScene(logger);
                // If the scene cannot be created, prediction is switched off for good.
                if (!scene.Create())
                {
                    unavailable = true;
                    return;
                }
                ProxyBody proxy = scene.ProxyFor(entry.Source);
                // A structure without a proxy is dropped from tracking.
                if (proxy == null)
                {
                    entries.Remove(entry.Source.GetInstanceID());
                    return;
                }
                // Asks the scene for terrain around points on a ballistic arc 0, 0.5, 1 and 2 s
                // ahead, plus the ground found up to 60 m below the 0 s and 1 s points. All of
                // these calls share one budget of 3 that each call's return value reduces.
                int terrainBudget = 3;
                foreach (float offset in new[] { 0f, 0.5f, 1f, 2f })
                {
                    Vector3 sample = entry.Last.Com + entry.Last.Velocity * offset
                        + 0.5f * offset * offset * Physics.gravity;
                    terrainBudget -= scene.EnsureAround(sample, terrainBudget);
                    if (terrainBudget > 0 && (offset == 0 || offset == 1))
                        if (Physics.Raycast(sample, Vector3.down, out RaycastHit floorHit, 60,
                                ~0, QueryTriggerInteraction.Ignore))
                            terrainBudget -= scene.EnsureAround(floorHit.point + Vector3.up * 0.1f, terrainBudget);
                }
                // The proxy restarts from the end of the path, so stepping extends it instead of
                // recomputing from the start.
                proxy.Reset(entry.Last);
                // Each scene step appends one sample to each list.
                while (entry.Steps < target && Elapsed() <= BudgetMicros)
                {
                    scene.Step(Dt);
                    Rigidbody body = proxy.Body;
                    Vector3 com = body.worldCenterOfMass;
                    Quaternion rotation = body.rotation;
                    entry.Com.Add(com);
                    entry.Rot.Add(rotation);
                    entry.Vel.Add(body.linearVelocity);
                    entry.Last = new PredictionState(com + rotation * entry.OriginInBody, rotation, com,
                        body.linearVelocity, body.angularVelocity);
                }
                // The proxy is parked after stepping.
                proxy.Park();
            }
            catch (Exception exception)
            {
                logger.Warning("Released-structure prediction failed: " + exception.Message);
                unavailable = true;
            }
        }

        /// <summary>
        /// Microseconds since the frame's first Ready call.
        /// </summary>
        private double Elapsed()
            => (Stopwatch.GetTimestamp() - frameStart) * 1_000_000.0 / Stopwatch.Frequency;
        /// <summary>
        /// Interpolates linearly between neighbouring samples, with time clamped to the path. At
        /// 0.05 s, a = 2.5, halfway between Com[2] and Com[3]. With zero steps both indices are 0.
        /// </summary>
        private static Vector3 SampleCom(Entry entry, double seconds)
        {
            double a = Math.Clamp(seconds / Dt, 0, entry.Steps);
            int i = (int)a;
            int j = Math.Min(entry.Steps, i + 1);
            return Vector3.Lerp(entry.Com[i], entry.Com[j], (float)(a - i));
        }
        private static Quaternion SampleRot(Entry entry, double seconds)
        {
            double a = Math.Clamp(seconds / Dt, 0, entry.Steps);
            int i = (int)a;
            int j = Math.Min(entry.Steps, i + 1);
            return Quaternion.Slerp(entry.Rot[i], entry.Rot[j], (float)(a - i));
        }
        private static Vector3 SampleVel(Entry entry, double seconds)
        {
            double a = Math.Clamp(seconds / Dt, 0, entry.Steps);
            int i = (int)a;
            int j = Math.Min(entry.Steps, i + 1);
            return Vector3.Lerp(entry.Vel[i], entry.Vel[j], (float)(a - i));
        }
    }
}

namespace RumbleFlightTrainer
{
    using System.Numerics;

    /// <summary>
    /// Fills the structure outputs of released structures with predicted offsets and rotations, and
    /// records the time each one reaches the player.
    /// </summary>
    internal static class ReleasedPaths
    {
        /// <summary>
        /// Scratch buffers shared by all calls; they grow to the output length and never shrink.
        /// </summary>
        private static UnityEngine.Vector3[] offsets = new UnityEngine.Vector3[24];
        private static UnityEngine.Quaternion[] rotations = new UnityEngine.Quaternion[24];

        public static void Apply(ReleasedPredictor predictor, IReadOnlyList<HudHeldStructure> items,
            IReadOnlyList<PathStructure2> bodies, PathOutputs outputs, float seconds, Vector3 playerStart)
        {
            int count = outputs.Player.Length;
            if (offsets.Length < count)
            {
                offsets = new UnityEngine.Vector3[count];
                rotations = new UnityEngine.Quaternion[count];
            }
            // Only items with positive mass take a slot, so index lines up with bodies and the
            // output arrays.
            int slot = 0;
            foreach (HudHeldStructure item in items)
            {
                if (item.Mass <= 0)
                    continue;
                int index = slot++;
                // Held or flicked items, items with no source, and items whose prediction is not
                // ready keep their slot but leave their outputs unchanged.
                if (item.Hold.HasValue || item.Hold2.HasValue || item.Flick.HasValue
                    || item.Source == null || !predictor.TryGetPath(item.Source, seconds, count, offsets, rotations))
                    continue;
                Vector3 center = bodies[index].Center;
                float reach = 0.225f + 1.1f * item.ContactExtent;
                int contactIndex = count;
                bool left = false;
                // Contact is the first sample inside reach that comes after at least one sample
                // outside. A structure that starts inside and stays there never registers.
                for (int i = 0; i < count && contactIndex == count; i++)
                {
                    bool inside = CapsuleDistance(outputs.Player[i] + playerStart,
                        center + new Vector3(offsets[i].x, offsets[i].y, offsets[i].z)) < reach;
                    if (!inside)
                        left = true;
                    else if (left)
                        contactIndex = i;
                }
                if (contactIndex < count)
                    outputs.ContactSeconds[index] = seconds * contactIndex / Math.Max(1, count - 1);
                // Converts the Unity vectors and quaternions into System.Numerics values.
                for (int i = 0; i < count; i++)
                {
                    UnityEngine.Vector3 o = offsets[i];
                    outputs.Structures[index][i] = new Vector3(o.x, o.y, o.z);
                    UnityEngine.Quaternion q = rotations[i];
                    outputs.Rotations[index][i] = new Quaternion(q.x, q.y, q.z, q.w);
                }
            }
        }

        /// <summary>
        /// Distance to a vertical segment of half-length 0.8375 centred on capsuleCenter. A point 2
        /// above the centre gives 2 - 0.8375 = 1.1625.
        /// </summary>
        private static float CapsuleDistance(Vector3 capsuleCenter, Vector3 point)
        {
            const float half = 0.8375f;
            float dy = Math.Clamp(point.Y - capsuleCenter.Y, -half, half);
            return (point - new Vector3(capsuleCenter.X, capsuleCenter.Y + dy, capsuleCenter.Z)).Length();
        }
    }
}
