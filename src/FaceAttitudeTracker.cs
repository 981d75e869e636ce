/*
 * Turns a surface normal and a travel direction into pitch and bank, and picks a per-frame reading
 * from either a sampled face or the player's support. Each source keeps its own travel frame,
 * which is updated each call with the elapsed time and reset whenever that source gives no input.
 * Support readings are flagged as fallbacks and carry no structure.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer
{
    // Platform attitude relative to the body travel.
    internal readonly record struct SlipBallAttitude(float PitchDegrees, float BankDegrees)
    {
        const float RadiansToDegrees = 180.0f / MathF.PI;

        public static SlipBallAttitude? From(Vector3 unitNormal, Vector3 forward)
        {
            // Pitch is the travel's elevation, with its Y clamped into the asin domain. Bank is
            // the tilt of the side axis against the normal. Example: normal (0,1,0) and forward
            // (0,0,1) give side (1,0,0), so pitch 0 and bank 0. Non-finite results give null.
            Vector3 side = Vector3.Cross(unitNormal, forward);
            float pitchDegrees = MathF.Asin(Math.Clamp(forward.Y, -1.0f, 1.0f)) * RadiansToDegrees;
            float bankDegrees = MathF.Atan2(-side.Y, unitNormal.Y) * RadiansToDegrees;
            return float.IsFinite(pitchDegrees) && float.IsFinite(bankDegrees)
                ? new SlipBallAttitude(pitchDegrees, bankDegrees)
                : null;
        }
    }

    /// <summary>
    /// Fallback is true for support readings, which carry a null Structure; face readings carry the
    /// sample's structure.
    /// </summary>
    internal readonly record struct FaceAttitudeReading(
        SlipBallAttitude Attitude,
        Vector3 Travel,
        bool Fallback,
        StructureKey? Structure);

    internal sealed class FaceAttitudeTracker
    {
        readonly SlipBallTravelFrame faceFrame = new SlipBallTravelFrame();
        readonly SlipBallTravelFrame supportFrame = new SlipBallTravelFrame();

        public FaceAttitudeReading? Update(
            SlipBallDisplay? display,
            SlipBallSupport? support,
            Vector3 headForward,
            float deltaSeconds)
        {
            FaceAttitudeReading? supportReading = null;
            if (support is { } currentSupport)
            {
                // The support attitude is the fallback when there is no face reading
                // or the support spans more than one structure.
                if (supportFrame.Update(
                        currentSupport.Normal,
                        currentSupport.PlayerVelocity,
                        headForward,
                        deltaSeconds) is { } supportTravel
                    && SlipBallAttitude.From(currentSupport.Normal, supportTravel) is { } supportAttitude)
                {
                    supportReading = new FaceAttitudeReading(
                        supportAttitude, supportTravel, true, null);
                }
            }
            else
            {
                supportFrame.Reset();
            }

            FaceAttitudeReading? reading = null;
            bool retainedFaceTravel = false;
            if (display is { } current)
            {
                SlipBallSample sample = current.Sample;
                if (SlipBallMath.FaceNormal(sample) is { } faceNormal)
                {
                    // A retained display keeps the last face travel instead of updating it.
                    retainedFaceTravel = current.Retained;
                    // A retained display reuses the frame's last Up without advancing it;
                    // otherwise the frame is updated from the face normal. The travel stored in
                    // the reading is the view axes' Right vector.
                    if ((retainedFaceTravel
                        ? faceFrame.Up
                        : faceFrame.Update(faceNormal, sample.PlayerVelocity, headForward, deltaSeconds)) is { } faceUp
                        && SlipBallMath.ViewAxes(faceNormal, faceUp, faceUp) is { } axes
                        && SlipBallAttitude.From(faceNormal, axes.Right) is { } attitude)
                    {
                        reading = new FaceAttitudeReading(
                            attitude, axes.Right, false, sample.Structure);
                    }
                }
                else
                {
                    faceFrame.Reset();
                }
            }
            else
            {
                faceFrame.Reset();
            }

            // The support reading wins when there is no face reading, or when the face travel is
            // live and the support spans more than one structure. A retained face reading is kept
            // even then. With neither reading, the result is null.
            return supportReading != null
                && (reading == null || (!retainedFaceTravel && support is { Structures: > 1 }))
                ? supportReading
                : reading;
        }

        /// <summary>
        /// Clears both frames, as happens when both inputs are absent.
        /// </summary>
        public void Reset()
        {
            faceFrame.Reset();
            supportFrame.Reset();
        }
    }
}
