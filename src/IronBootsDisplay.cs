/*
 * Chooses which iron-boots approach sample to show. Read keeps a sample visible for its segment
 * until a hold window after contact ends, and AfterBreak picks the sample to keep after a
 * jump_on_structure break.
 */
using RumbleFlightTrainer.Core;

namespace RumbleFlightTrainer;

internal readonly record struct IronBootsDisplay(IronBootsApproach Sample, bool Retained)
{
    public const float DefaultLastContactHoldSeconds = 5f;

    /// <summary>
    /// Example: contact ended at 10 with the 5 second hold gives a retained display at 14.9 and
    /// null from 15.
    /// </summary>
    public static IronBootsDisplay? Read(IronBootsApproach sample, int segment, double now, double? contactEndedAt, double holdSeconds = DefaultLastContactHoldSeconds)
        => sample.Segment == segment && (contactEndedAt is not double ended || now < ended + holdSeconds)
            ? new(sample, contactEndedAt is not null)
            : null;

    public static IronBootsApproach? AfterBreak(GameplayObservation destruction, IronBootsApproach? current)
    {
        if (destruction.Break?.Match is not { Event: "jump_on_structure", Tick: long tick } evidence
            || destruction.Structure is not StructureKey structure
            || evidence.JumpDiagram is null && evidence.IronBoots is null)
            return current;
        bool currentSegment = current?.Segment == destruction.Stamp.Segment;
        // A same-segment sample from a later tick, or of another structure sampled after the
        // break, is kept unchanged.
        if (currentSegment && current is { } fallback && (fallback.Tick > tick || (fallback.Structure != structure && fallback.SampleSeconds > evidence.Stamp.TimeSeconds)))
            return current;

        IronBootsApproach? contact = currentSegment && current?.Contact is not null && current.Structure == structure && current.Tick == tick
            ? current
            : null;
        // When both exist, the break's diagram takes the measured contact geometry and is marked
        // as not estimated.
        return evidence.JumpDiagram is null || contact is null ? contact ?? evidence.JumpDiagram : evidence.JumpDiagram with
        {
            Box = contact.Box, Player = contact.Player ?? evidence.JumpDiagram.Player,
            Foot = contact.Foot, Contact = contact.Contact, EstimatedContact = false
        };
    }
}
