using System.Numerics;
using RumbleFlightTrainer;
using Xunit;

public class PathSimulationTests
{
    private static readonly PathPlayer StandingPlayer = new(new Vector3(0f, 0.97f, 0f), Vector3.Zero, Grounded: true, HasInput: false);

    private static (Vector3[] Offsets, float? Contact, float? HoldBreak) Simulate(PathStructure2 structure, float? floorY, float seconds = 1.5f)
    {
        var offsets = new[] { new Vector3[16] };
        var contact = new float?[1];
        var holdBreak = new float?[1];
        PathScene2.Simulate(StandingPlayer, [structure], floorY, seconds, new Vector3[16], offsets, contact, holdBreak);
        return (offsets[0], contact[0], holdBreak[0]);
    }

    [Fact]
    public void AReleasedBoxFallsOntoTheFloorAndStays()
    {
        // A 0.5 m cube released 2 m up beside the player lands with its centre 0.25 m above the floor.
        var box = new PathStructure2(new Vector3(3f, 2f, 0f), Vector3.Zero, 20f, 0.3f, null, null,
            Quaternion.Identity, HalfExtents: new Vector3(0.25f));
        var (offsets, contact, _) = Simulate(box, floorY: 0f);
        Assert.True(offsets[4].Y < offsets[1].Y && offsets[1].Y < 0f);
        Assert.Equal(-1.75f, offsets[^1].Y, 1);
        Assert.Equal(offsets[^2].Y, offsets[^1].Y, 2);
        Assert.Null(contact);

        // Without a floor it keeps falling freely: about g t² / 2 after 1.5 s.
        var (falling, _, _) = Simulate(box, floorY: null);
        Assert.Equal(-0.5f * 9.81f * 1.5f * 1.5f, falling[^1].Y, 0);
    }

    [Fact]
    public void ABoxThrownAtThePlayerReportsContactAndAFastHoldBreaks()
    {
        // Coming in at 6 m/s from 2 m away, it reaches the player's capsule in about a quarter second.
        var thrown = new PathStructure2(new Vector3(2f, 1f, 0f), new Vector3(-6f, 0f, 0f), 20f, 0.3f, null, null,
            Quaternion.Identity, HalfExtents: new Vector3(0.25f));
        var (_, contact, _) = Simulate(thrown, floorY: 0f, seconds: 1f);
        Assert.InRange(contact!.Value, 0.2f, 0.3f);

        // A hold moving faster than its break speed lets go at once; a slow one keeps holding.
        var hand = new Vector3(0.5f, 1.2f, 0.4f);
        ModifierDrive Hold(float breakSpeed) => new(ModifierKind.Hold, new Vector3(0f, 1.6f, 0f), hand, 1f, BreakSpeed: breakSpeed);
        var fast = thrown with { Hold = Hold(2f) };
        Assert.Equal(0f, Simulate(fast, 0f).HoldBreak);
        var held = thrown with { Velocity = Vector3.Zero, Center = hand, Hold = Hold(50f) };
        Assert.Null(Simulate(held, 0f).HoldBreak);
    }

    [Fact]
    public void APlayerLeavingALedgeFallsAndOneLeavingAMovingBoxKeepsItsSpeed()
    {
        // Walking off a ledge 2 m above the floor, the player falls and lands on it.
        var player = new Vector3[16];
        PathScene2.Simulate(StandingPlayer with { Velocity = Vector3.UnitX * 2f }, [], -2f, 1.5f, player, [], [], []);
        Assert.True(player[5].Y < -1f);
        Assert.Equal(-2f, player[^1].Y, 2);

        // Riding a tumbling box thrown at 3 m/s, the player drops off it and goes on at 3 m/s.
        var box = new PathStructure2(new Vector3(0f, -0.25f, 0f), Vector3.UnitX * 3f, 20f, 0.3f, null, null,
            Quaternion.Identity, Vector3.UnitZ * 3f, HalfExtents: new Vector3(0.25f));
        PathScene2.Simulate(StandingPlayer with { Velocity = Vector3.UnitX * 3f, HasInput = true }, [box], null, 1.5f,
            player, [new Vector3[16]], new float?[1], new float?[1]);
        Assert.Equal(4.5f, player[^1].X, 1);
    }

    [Fact]
    public void TurningHandsTurnAFlickedBox()
    {
        // The flick target follows the hand line turning about Y; with still hands the box keeps its rotation.
        Quaternion FinalRotation(Vector3 handTurn)
        {
            var hands = new FlickState(default, default, default, default, false, default, default, default, default,
                false, 1f, Vector3.UnitX, handTurn, 0f, 0f, true);
            var flick = new ModifierDrive(ModifierKind.Flick, new Vector3(0f, 1.6f, 0f), new Vector3(2f, 1.2f, 0f), 1f,
                TargetRotation: Quaternion.Identity, Controller: hands);
            var box = new PathStructure2(new Vector3(2f, 1.2f, 0f), Vector3.Zero, 300f, 0.3f, null, flick,
                Quaternion.Identity, Inertia: 12.5f, HalfExtents: new Vector3(0.25f));
            var rotations = new Quaternion[1];
            PathScene2.Simulate(StandingPlayer, [box], null, 1f, new Vector3[16], [new Vector3[16]], new float?[1],
                new float?[1], rotations);
            return rotations[0];
        }
        Assert.True(Quaternion.Dot(Quaternion.Identity, FinalRotation(Vector3.Zero)) > 0.999f);
        Assert.True(MathF.Abs(Quaternion.Dot(Quaternion.Identity, FinalRotation(Vector3.UnitY))) < 0.95f);
    }
}
