using System;

namespace RumbleFlightTrainer;

#if REPEATED_COPY // built from TraceFile.cs
internal sealed record ImpactSpeed(
    Vec3 PointWorld,
    float RelativeMetersPerSecond,
    float? ClosingMetersPerSecond);
#endif

#if REPEATED_COPY // built from TraceFile.cs
internal sealed record TraceEvent(
    TraceStamp Stamp,
    string Event,
    string Source,
    long? LastPhysicsTick,
    string? Reason = null) : TraceRecord(Stamp);
#endif

internal sealed partial class FlightObservationStream
{
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly FlightBreakTimeline breakTimeline;
    private PhysicsSample? previousStep;
    private long sequence;
    private long tick;

    public event Action<TraceRecord>? ObservationCaptured;

    public int Segment { get; private set; } = 1;

    /// <summary>
    /// This is the tick the next CapturePhysics call will assign, so telemetry sampled before that
    /// call can refer to it.
    /// </summary>
    public long NextPhysicsTick => tick + 1;

    public long? LastPhysicsTick => previousStep?.Tick;

    public string GameVersion { get; }

    public double ElapsedSeconds => clock.Elapsed.TotalSeconds;

    public FlightObservationStream(CaptureMetadata capture)
    {
        GameVersion = capture.GameVersion;
        breakTimeline = new FlightBreakTimeline(capture);
    }

#if REPEATED_COPY // built from TraceFile.cs
    public void CapturePhysics(int frame, PhysicsState state, StructureFrame? structures = null)
    {
        string? grounding = null;
        double? deltaSeconds = null;
        if (previousStep is { } previous)
        {
            // The first sample after construction or a segment start has no previous sample, so it
            // carries no delta and no grounding transition across the break.
            deltaSeconds = state.FixedGameTimeSeconds - previous.Physics.FixedGameTimeSeconds;
            if (state.Grounded != previous.Physics.Grounded)
            {
                grounding = state.Grounded ? "became_grounded" : "became_airborne";
            }
        }

        // The tick advances only for physics samples and is not reset by segments. Contacts,
        // impacts and gameplay records carry the tick of the latest sample, or null until the new
        // segment's first sample.
        previousStep = new PhysicsSample(
            NextStamp(frame), ++tick, state, deltaSeconds, grounding, structures);
        Publish(previousStep);
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public void CaptureContact(int frame, ContactObservation contact)
    {
        contact = contact with { Stamp = NextStamp(frame), PhysicsTick = LastPhysicsTick };
        Publish(contact);
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public ColliderDescriptorObservation CaptureCollider(int frame, ColliderDescriptor descriptor)
    {
        ColliderDescriptorObservation observation = new(NextStamp(frame), descriptor);
        Publish(observation);
        return observation;
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public long CaptureImpact(int frame, StructureImpactObservation impact)
    {
        TraceStamp stamp = NextStamp(frame);
        Publish(impact with { Stamp = stamp, PhysicsTick = LastPhysicsTick });
        // The returned sequence lets the caller correlate later records with this impact.
        return stamp.Sequence;
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public void DropStructureImpact(int frame, string source,
        StructureKey? structure, StructureKey? otherStructure = null)
    {
        Publish(new StructureImpactGap(NextStamp(frame), source, structure, otherStructure));
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public void CaptureGameplay(int frame, GameplayObservation observation)
    {
        observation = observation with
        {
            Stamp = NextStamp(frame),
            LastPhysicsTick = LastPhysicsTick
        };
        Publish(observation);
    }
#endif

#if REPEATED_COPY // built from TraceFile.cs
    public void StartSegment(int frame, string source, string reason)
    {
        Segment++;
        previousStep = null;
        Publish(new TraceEvent(
            NextStamp(frame), "segment_started", source, null, reason));
    }
#endif

    private TraceStamp NextStamp(int frame)
    {
        // One counter covers every record kind and every segment, giving the trace a single total
        // order.
        return new TraceStamp(++sequence, ElapsedSeconds, Segment, frame);
    }

    private void Publish(TraceRecord record)
    {
        // Every record feeds the break timeline, but an analysis is attached only to gameplay
        // records. For other kinds the result is dropped.
        BreakAnalysis? breakAnalysis = breakTimeline.Observe(record);
        if (breakAnalysis is not null && record is GameplayObservation gameplay)
        {
            record = gameplay with { Break = breakAnalysis };
        }
        ObservationCaptured?.Invoke(record);
    }
}
