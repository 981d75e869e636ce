/*
 * Keeps the latest path-prediction runs and samples them over time, so that projections move
 * smoothly between updates. Three run slots rotate: RecordRun promotes the spare to current and
 * the current to previous, and ClearRuns empties both while keeping one run as the spare. Readers
 * sample the current run at the time since it was recorded plus a look-ahead. While the blend from
 * RunBlend is below 1, they interpolate from the previous run's sample at the same moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace RumbleFlightTrainer;

internal sealed partial class FlightHudView
{
    private void ClearRuns()
    {
        // Keep one recorded run in reserve so the next handoff reuses its
        // sample arrays instead of allocating fresh ones.
        spareRun ??= previousRun ?? currentRun;
        currentRun = null;
        previousRun = null;
    }

    private SceneRun RecordRun(PathOutputs outputs, Vector3 center, float seconds)
    {
        // Runs cycle from spare to current to previous and back to spare, so each recorded run is
        // eventually overwritten in place.
        SceneRun run = spareRun ?? new SceneRun();
        spareRun = previousRun;
        previousRun = currentRun;
        currentRun = run;
        run.Time = Time.fixedTime;
        run.Seconds = seconds;
        run.Center = center;
        Store(outputs.Player, ref run.Player);

        // Structures no longer in the scene are dropped from the reused run.
        List<StructureKey> leaving = run.Structures.Keys.ToList();
        // sceneBodies and the output arrays are matched by index, and the loop stops at whichever
        // of sceneBodies and outputs.Structures is shorter.
        for (int index = 0; index < sceneBodies.Count && index < outputs.Structures.Length; index++)
        {
            StructureKey key = sceneBodies[index].Key;
            leaving.Remove(key);
            if (!run.Structures.TryGetValue(key, out RunStructure? structure))
            {
                run.Structures[key] = structure = new RunStructure();
            }
            structure.Center = sceneBodies[index].Center;
            // Each structure's prediction ends at the run's full length; the readers compare End
            // with the elapsed time.
            structure.End = seconds;
            Store(outputs.Structures[index], ref structure.Positions);
            Store(outputs.Rotations[index], ref structure.Rotations);
        }
        foreach (StructureKey key in leaving)
        {
            run.Structures.Remove(key);
        }
        return run;
    }

    private float RunBlend()
    {
        // With fewer than two runs, the current run is used as it is.
        if (currentRun is null || previousRun is null)
        {
            return 1f;
        }
        // Each run spans the interval to its successor, so the handoff
        // completes exactly as the successor begins.
        float span = Mathf.Max(Time.fixedDeltaTime, currentRun.Time - previousRun.Time);
        // For example, runs recorded 0.1 s apart, with 0.03 s passed since the current one, give a
        // blend of 0.3. The span never drops below one fixed step, so two runs at the same time
        // cannot divide by zero.
        return Mathf.Clamp01((Time.time - currentRun.Time) / span);
    }

    private static Vector3 RunPlayer(SceneRun run, float ahead)
    {
        // The sample time is the time since the run was recorded plus the look-ahead, and the
        // result is offset from the centre stored with the run.
        return run.Center + Sample(run.Player, run.Seconds, Time.time - run.Time + ahead);
    }

    /// World-space player ball ahead of now, with the previous run's path
    /// eased in over the last prediction's own span.
    private Vector3 SmoothPlayer(float ahead)
    {
        // Requires currentRun to be set, so a run must have been recorded first.
        Vector3 current = RunPlayer(currentRun!, ahead);
        float blend = RunBlend();
        if (blend >= 1f || previousRun is null)
        {
            return current;
        }
        return Vector3.Lerp(RunPlayer(previousRun, ahead), current, blend);
    }

    private bool SmoothStructure(
        StructureKey key,
        float ahead,
        out Vector3 position,
        out Quaternion rotation,
        out float remaining
    )
    {
        position = Vector3.Zero;
        rotation = Quaternion.Identity;
        remaining = 0f;
        SceneRun? current = currentRun;
        // When there is no current run, or the structure is not in it, the outputs are zero and
        // identity and the result is false.
        if (current is null || !current.Structures.TryGetValue(key, out RunStructure? structure))
        {
            return false;
        }
        float elapsed = Time.time - current.Time;
        // remaining is how much of this structure's prediction is left; it goes negative once the
        // prediction has run out.
        remaining = structure.End - elapsed;
        position = structure.Center + Sample(structure.Positions, current.Seconds, elapsed + ahead);
        rotation = SampleRotation(structure.Rotations, current.Seconds, elapsed + ahead);
        float blend = RunBlend();
        // A structure present only in the current run is not blended, so it appears on its new
        // path at once.
        if (blend < 1f && previousRun is not null && previousRun.Structures.TryGetValue(key, out RunStructure? old))
        {
            float oldElapsed = Time.time - previousRun.Time + ahead;
            position = Vector3.Lerp(old.Center + Sample(old.Positions, previousRun.Seconds, oldElapsed), position, blend);
            rotation = Quaternion.Slerp(SampleRotation(old.Rotations, previousRun.Seconds, oldElapsed), rotation, blend);
        }
        return true;
    }

    private static Vector3 Sample(Vector3[] samples, float seconds, float time)
    {
        int count = samples.Length;
        if (count == 0)
        {
            return Vector3.Zero;
        }
        if (count == 1 || seconds <= 0f)
        {
            return samples[0];
        }
        // Maps the time to a fractional index over evenly spaced samples spanning seconds. For
        // example, 5 samples over 2 s at 0.75 s give index 1.5, halfway between samples 1 and 2.
        // The index is capped at the last sample but has no lower bound, so a negative time
        // extends the first segment backward, because System.Numerics Lerp does not clamp.
        float index = Mathf.Min(time / seconds * (count - 1), count - 1);
        int low = Mathf.Clamp(Mathf.FloorToInt(index), 0, count - 2);
        return Vector3.Lerp(samples[low], samples[low + 1], index - low);
    }

    private static Quaternion SampleRotation(Quaternion[] samples, float seconds, float time)
    {
        int count = samples.Length;
        if (count == 0)
        {
            return Quaternion.Identity;
        }
        if (count == 1 || seconds <= 0f)
        {
            return samples[0];
        }
        // Unlike Sample, this index is clamped at both ends, so a time before the start returns
        // the first rotation.
        float index = Mathf.Clamp(time / seconds * (count - 1), 0f, count - 1);
        int low = Mathf.Min(Mathf.FloorToInt(index), count - 2);
        return Quaternion.Slerp(samples[low], samples[low + 1], index - low);
    }

    private Vector3 SmoothPlayerPath(float length, Vector3[] offsets)
    {
        Vector3 start = SmoothPlayer(0f);
        for (int sample = 0; sample < offsets.Length; sample++)
        {
            // Points are evenly spaced over length. The Math.Max guard keeps a single-sample
            // buffer from dividing by zero and puts its only point at the start.
            offsets[sample] = SmoothPlayer(length * sample / Math.Max(1, offsets.Length - 1)) - start;
        }
        return start;
    }

    /// Smoothed path of one structure from now, as offsets from its start.
    private bool SmoothStructurePath(StructureKey key, float length, Vector3[] offsets, out Vector3 start)
    {
        start = Vector3.Zero;
        SceneRun? current = currentRun;
        if (current is null || !current.Structures.TryGetValue(key, out RunStructure? structure))
        {
            return false;
        }
        float elapsed = Time.time - current.Time;
        // The path is cut to the time left in this structure's prediction, and anything under 0.04
        // s returns false.
        length = Mathf.Min(length, structure.End - elapsed);
        if (length < 0.04f)
        {
            return false;
        }
        float blend = RunBlend();
        RunStructure? old = null;
        float oldElapsed = 0f;
        if (blend < 1f && previousRun is not null && previousRun.Structures.TryGetValue(key, out old))
        {
            oldElapsed = Time.time - previousRun.Time;
        }
        for (int sample = 0; sample < offsets.Length; sample++)
        {
            float offset = length * sample / Math.Max(1, offsets.Length - 1);
            Vector3 point = structure.Center + Sample(structure.Positions, current.Seconds, elapsed + offset);
            if (old is not null)
            {
                point = Vector3.Lerp(
                    old.Center + Sample(old.Positions, previousRun!.Seconds, oldElapsed + offset),
                    point,
                    blend
                );
            }
            if (sample == 0)
            {
                start = point;
            }
            // offsets[0] is always zero, because every point is taken relative to the first.
            offsets[sample] = point - start;
        }
        return true;
    }

    /// red → yellow → green as safety rises.
    private static Color SlipBallColor(float safety)
    {
        // For example, 0.25 gives halfway between red and yellow, and 0.75 gives halfway between
        // yellow and green.
        return safety < 0.5f
            ? Color.Lerp(IronBootsRed, IronBootsYellow, safety * 2f)
            : Color.Lerp(IronBootsYellow, IronBootsGreen, (safety - 0.5f) * 2f);
    }
}
