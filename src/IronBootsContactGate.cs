/*
 * Tracks which structures the player touches and whether the latest attempt began with a foot
 * contact, so that a later vertical velocity can be checked against it. Contact pairs map to
 * structures, and a structure stays touched while any pair maps to it. A jump reported before its
 * contact is held as pending until a contact at the same tick absorbs it.
 */
using RumbleFlightTrainer.Core;

namespace RumbleFlightTrainer;

internal sealed class IronBootsContactGate
{
    public const float DefaultVerticalVelocityThreshold = 1f;
    private readonly float threshold;
    private Attempt? latest;
    private readonly Dictionary<ContactKey, StructureKey> pairs = [];
    private readonly HashSet<StructureKey> footContacts = [];

    public IronBootsContactGate(float threshold) => this.threshold = threshold;

    public bool IsCurrentFootContact(StructureKey structure)
        => latest is { HasFootContact: true } attempt && attempt.Structure == structure;

    public bool Allows(StructureKey structure, float? verticalVelocity)
        => IsCurrentFootContact(structure) && verticalVelocity is float vertical && float.IsFinite(vertical) && vertical < threshold;

    public bool ObserveContact(ContactKey pair, StructureKey structure, long tick, bool foot)
    {
        // A pair that moved to another structure is ended first, so the old structure loses its
        // foot contact once no pair touches it.
        if (pairs.TryGetValue(pair, out StructureKey previous) && previous != structure) End(pair);
        bool newStructure = !pairs.ContainsValue(structure);
        pairs[pair] = structure;
        // A contact at the same tick as a pending jump on this structure completes that jump's
        // attempt instead of starting a second one, hence false.
        if (newStructure && IsPendingJump(structure, tick))
        {
            footContacts.Add(structure);
            latest = latest.Value with { PendingJump = false };
            return false;
        }
        bool newFootContact = foot && footContacts.Add(structure);
        return (newStructure || newFootContact) && Start(structure, tick, newFootContact, false);
    }

    public bool ObserveJump(StructureKey structure, long tick)
    {
        if (footContacts.Contains(structure) || IsPendingJump(structure, tick)) return false;
        // A jump while nothing touches the structure starts a pending attempt for a same-tick
        // contact to resolve.
        bool touching = pairs.ContainsValue(structure);
        if (touching) footContacts.Add(structure);
        return Start(structure, tick, true, !touching);
    }

    public void End(ContactKey pair)
    {
        // Foot contact is cleared only when the last pair on the structure ends.
        if (!pairs.Remove(pair, out StructureKey structure) || pairs.ContainsValue(structure)) return;
        footContacts.Remove(structure);
    }

    public void Reset()
    {
        pairs.Clear();
        footContacts.Clear();
        latest = null;
    }

    private bool IsPendingJump(StructureKey structure, long tick)
        => latest is { PendingJump: true } attempt && attempt.Structure == structure && attempt.Tick == tick;

    private bool Start(StructureKey structure, long tick, bool foot, bool pendingJump)
    {
        latest = new(structure, tick, foot, pendingJump);
        return true;
    }

    private readonly record struct Attempt(StructureKey Structure, long Tick, bool HasFootContact, bool PendingJump);
}
