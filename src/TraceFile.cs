using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
namespace RumbleFlightTrainer;

internal sealed record ImpactSpeed(
    Vec3 PointWorld,
    float RelativeMetersPerSecond,
    float? ClosingMetersPerSecond,
    System.Numerics.Vector3 RelativeVelocityWorld,
    System.Numerics.Vector3? NormalTowardCounterpart);

internal sealed record TraceEvent(
    TraceStamp Stamp,
    string Event,
    string Source,
    long? LastPhysicsTick,
    string? Reason = null) : TraceRecord(Stamp)
{
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("Event = ");
        builder.Append(Event);
        builder.Append(", Source = ");
        builder.Append(Source);
        builder.Append(", LastPhysicsTick = ");
        // A null tick prints as an empty string.
        builder.Append(LastPhysicsTick.ToString());
        builder.Append(", Reason = ");
        builder.Append(Reason);
        return true;
    }
}

internal sealed record IronBootsContactStarted(TraceStamp Stamp) : TraceRecord(Stamp);

internal sealed partial class FlightObservationStream
{
#if REPEATED_COPY // built from FlightObservationStream.cs
    private readonly Stopwatch clock = Stopwatch.StartNew();
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    private readonly FlightBreakTimeline breakTimeline;
#endif
    private readonly Queue<GameplayObservation> pendingBreaks = new();
#if REPEATED_COPY // built from FlightObservationStream.cs
    private long sequence;
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    private long tick;
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    private PhysicsSample? previousStep;
#endif

#if REPEATED_COPY // built from FlightObservationStream.cs
    public FlightObservationStream(CaptureMetadata capture)
    {
        GameVersion = capture.GameVersion;
        breakTimeline = new FlightBreakTimeline(capture);
    }
#endif

#if REPEATED_COPY // built from FlightObservationStream.cs
    public event Action<TraceRecord>? ObservationCaptured;
#endif

#if REPEATED_COPY // built from FlightObservationStream.cs
    public int Segment { get; private set; } = 1;
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    public long NextPhysicsTick => tick + 1;
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    public long? LastPhysicsTick => previousStep?.Tick;
#endif
#if REPEATED_COPY // built from FlightObservationStream.cs
    public string GameVersion { get; }
#endif

#if REPEATED_COPY // built from FlightObservationStream.cs
    public double ElapsedSeconds => clock.Elapsed.TotalSeconds;
#endif

    public void CapturePhysics(
        int frame,
        PhysicsState state,
        StructureFrame? structures = null)
    {
        // Held structure_destroyed events are published before this sample's stamp is taken, so
        // they never follow the step that comes after them. They keep their earlier stamps, so
        // contacts or impacts captured in between are published ahead of them despite higher
        // sequence numbers.
        FlushBreaks();
        string? transition = null;
        double? deltaSeconds = null;

        // Only a sample within the same segment is compared, so the first sample after start or
        // after StartSegment has no delta and no grounded transition.
        if (previousStep is { Physics: var previous })
        {
            // The delta uses game fixed time, not the stopwatch, so pauses or a slow frame do not
            // stretch it.
            deltaSeconds = state.FixedGameTimeSeconds - previous.FixedGameTimeSeconds;
            if (state.Grounded != previous.Grounded)
            {
                transition = state.Grounded
                    ? "became_grounded"
                    : "became_airborne";
            }
        }

        previousStep = new PhysicsSample(
            NextStamp(frame),
            ++tick,
            state,
            deltaSeconds,
            transition,
            structures);
        Publish(previousStep);
    }

    public void CaptureContact(int frame, ContactObservation contact)
    {
        // The caller's stamp and tick are replaced, so records carry this stream's numbering.
        contact = contact with
        {
            Stamp = NextStamp(frame),
            PhysicsTick = LastPhysicsTick
        };
        Publish(contact);
    }

    public ColliderDescriptorObservation CaptureCollider(
        int frame,
        ColliderDescriptor descriptor)
    {
        var observation = new ColliderDescriptorObservation(NextStamp(frame), descriptor);
        Publish(observation);
        return observation;
    }

    public long CaptureImpact(int frame, StructureImpactObservation impact)
    {
        var stamp = NextStamp(frame);
        Publish(impact with
        {
            Stamp = stamp,
            PhysicsTick = LastPhysicsTick
        });
        // The sequence is returned so the caller can match later records to this impact.
        return stamp.Sequence;
    }

    public void DropStructureImpact(
        int frame,
        string source,
        StructureKey? structure,
        StructureKey? otherStructure = null)
    {
        Publish(new StructureImpactGap(
            NextStamp(frame),
            source,
            structure,
            otherStructure));
    }

    public void CaptureGameplay(int frame, GameplayObservation observation)
    {
        observation = observation with
        {
            Stamp = NextStamp(frame),
            LastPhysicsTick = LastPhysicsTick
        };

        if (observation.Event == "structure_destroyed")
        {
            pendingBreaks.Enqueue(observation);
            return;
        }

        Publish(observation);
    }

    public void CaptureCombatHealth(
        int frame,
        StructureKey structure,
        string kind,
        int timestamp,
        short before,
        short after)
    {
        Publish(new CombatHealthObservation(
            NextStamp(frame),
            LastPhysicsTick,
            structure,
            kind,
            timestamp,
            before,
            after));
    }

    public void StartIronBootsContact(int frame)
    {
        Publish(new IronBootsContactStarted(NextStamp(frame)));
    }

    public void FlushBreaks()
    {
        while (pendingBreaks.TryDequeue(out var observation))
            Publish(observation);
    }

    public void StartSegment(int frame, string source, string reason)
    {
        // Breaks still held are discarded, never published. The tick counter is not reset, so
        // ticks keep rising across segments, while LastPhysicsTick reads null until the next
        // sample.
        pendingBreaks.Clear();
        Segment++;
        previousStep = null;
        Publish(new TraceEvent(
            NextStamp(frame),
            "segment_started",
            source,
            null,
            reason));
    }

#if REPEATED_COPY // built from FlightObservationStream.cs
    private TraceStamp NextStamp(int frame)
    {
        return new TraceStamp(++sequence, ElapsedSeconds, Segment, frame);
    }
#endif

#if REPEATED_COPY // built from FlightObservationStream.cs
    private void Publish(TraceRecord record)
    {
        var analysis = breakTimeline.Observe(record);
        // Every record is fed to the timeline, but an analysis is attached only to gameplay
        // records. Other record types are published unchanged.
        if (analysis is not null &&
            record is GameplayObservation gameplay)
        {
            record = gameplay with { Break = analysis };
        }
        ObservationCaptured?.Invoke(record);
    }
#endif
}
