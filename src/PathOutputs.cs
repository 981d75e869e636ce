/*
 * Holds preallocated result arrays: one player track of positions with grounded flags, and for
 * each structure a track of positions, rotations and flags, plus optional event times.
 */
using System.Numerics;

namespace RumbleFlightTrainer;

/// <summary>Output buffers for the predicted paths; allocated once.</summary>
internal sealed class PathOutputs
{
    /// <summary>
    /// Each structure gets its own inner arrays of length samples, so later writes fill them in
    /// place. With zero structures only the player arrays exist.
    /// </summary>
    public PathOutputs(int structures, int samples)
    {
        Player = new Vector3[samples];
        PlayerGrounded = new bool[samples];
        Structures = new Vector3[structures][];
        Rotations = new Quaternion[structures][];
        Flags = new PathFlags[structures][];
        ContactSeconds = new float?[structures];
        HoldBreakSeconds = new float?[structures];
        BlockedSeconds = new float?[structures];
        for (int i = 0; i < structures; i++)
        {
            Structures[i] = new Vector3[samples];
            Rotations[i] = new Quaternion[samples];
            Flags[i] = new PathFlags[samples];
        }
    }

    public Vector3[] Player { get; }
    public bool[] PlayerGrounded { get; }
    public Vector3[][] Structures { get; }
    public Quaternion[][] Rotations { get; }
    public PathFlags[][] Flags { get; }
    public float?[] ContactSeconds { get; }
    public float?[] HoldBreakSeconds { get; }
    public float?[] BlockedSeconds { get; }
    public float? PlayerBlockedSeconds { get; set; }
}
