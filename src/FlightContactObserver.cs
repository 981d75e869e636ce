/*
 * Forwards Unity collision enter, stay and exit callbacks to the bound telemetry, tagged with the
 * receiver's body id and a phase label. Until Bind runs, telemetry is null and every callback
 * reports nothing.
 */
using UnityEngine;

namespace RumbleFlightTrainer;

/// <summary>Receiver-side Unity collision callbacks.</summary>
public sealed class FlightContactObserver : MonoBehaviour
{
    private StructureTelemetry? telemetry;
    private int receiverBodyId;

    public FlightContactObserver(nint pointer) : base(pointer)
    {
    }

    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    internal void Bind(StructureTelemetry capture, int bodyId)
    {
        telemetry = capture;
        receiverBodyId = bodyId;
    }

    private void OnCollisionEnter(Collision collision)
    {
        telemetry?.ReportContact(receiverBodyId, collision, "enter");
    }

    private void OnCollisionStay(Collision collision)
    {
        // Unity calls this once per physics step while contact persists, so reports here can be
        // frequent.
        telemetry?.ReportContact(receiverBodyId, collision, "stay");
    }

    private void OnCollisionExit(Collision collision)
    {
        telemetry?.ReportContact(receiverBodyId, collision, "exit");
    }
}
