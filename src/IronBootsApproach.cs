/*
 * Records one foot-versus-structure approach sample and picks the foot's contact point from a
 * physics contact observation. IsCurrent ties a sample to its tick, its segment and a short age
 * window. FindFootContact keeps only entering or staying contacts on the foot or capsule hitbox
 * and discards unloaded or degenerate points. It also drops capsule points away from the underside
 * and returns the point nearest the feet. HasLoadedContact uses the same load test.
 */
using System.Linq;

namespace RumbleFlightTrainer;

internal sealed record IronBootsApproach(long Tick, int Segment, double SampleSeconds, StructureKey Structure, System.Numerics.Vector3 Feet, System.Numerics.Vector3 StructureOrigin, System.Numerics.Vector3 VrVelocity, HudStructureCollider Box, IronBootsAlignment? Alignment, HudPlayerCollider? Player = null, ContactGeometry? Contact = null, HudPlayerCollider? Foot = null, bool EstimatedContact = false)
{
    private const double MaxSampleAgeSeconds = .15;
    /// <summary>
    /// A null tick never matches. The sample must be between 0 and 0.15 s old.
    /// </summary>
    public bool IsCurrent(long? tick, int segment, double now) =>
        Tick == tick && Segment == segment && now - SampleSeconds is >= 0 and <= MaxSampleAgeSeconds;
    /// <summary>Nearest presented contact patch on the local full-height foot capsule.</summary>
    public static ContactGeometry? FindFootContact(ContactObservation contact, float centerHeight, System.Numerics.Vector3 feet)
    {
        if (contact.Phase is not ("enter" or "stay") ||
            contact.PlayerHitbox is not ("foot" or "capsule")) return null;
        // A missing impulse counts as zero, so only touching or penetrating points then count as
        // loaded.
        var impulse = FlightContactPatches.PlayerImpulse(contact) ?? System.Numerics.Vector3.Zero;
        ContactGeometry? best = null;
        float bestDistanceSquared = float.PositiveInfinity;
        foreach (var point in contact.Points)
        {
            var normal = FlightContactPatches.Vector(point.NormalTowardPlayer);
            float normalLength = normal.Length();
            // This length also lets the capsule test compare normal.Y with half the length without
            // normalising. That keeps only normals within 60 degrees of straight up.
            if (!IsLoaded(point, impulse) || !float.IsFinite(normalLength) || normalLength <= IronBootsAlignment.NormalizeEpsilon) continue;
            /* The capsule may report sides or top points as well as its lower spheres. Those
             * are valid contacts but must not be measured as the local foot patch. */
            if (contact.PlayerHitbox == "capsule" &&
                (point.PointWorld.Y >= centerHeight || normal.Y < .5f * normalLength)) continue;
            float distanceSquared = System.Numerics.Vector3.DistanceSquared(
                FlightContactPatches.Vector(point.PointWorld), feet);
            // Strict less-than keeps the first of several equally near points.
            if (distanceSquared < bestDistanceSquared) { best = point; bestDistanceSquared = distanceSquared; }
        }
        return best;
    }
    public static bool HasLoadedContact(ContactObservation contact)
    {
        var impulse = FlightContactPatches.PlayerImpulse(contact) ?? System.Numerics.Vector3.Zero;
        // An empty point list gives false.
        return contact.Points.Any(point => IsLoaded(point, impulse));
    }
    /// <summary>
    /// A point must be finite. It must also be touching or penetrating, or, if separated, the
    /// player impulse must push along its normal toward the player.
    /// </summary>
    private static bool IsLoaded(ContactGeometry point, System.Numerics.Vector3 impulse) =>
        FlightContactPatches.IsFinite(FlightContactPatches.Vector(point.PointWorld)) && float.IsFinite(point.Separation) &&
        (point.Separation <= 0 || System.Numerics.Vector3.Dot(impulse, FlightContactPatches.Vector(point.NormalTowardPlayer)) > 0);
}
