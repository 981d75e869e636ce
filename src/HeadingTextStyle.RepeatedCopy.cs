/*
 * Carries heading text colour, value font size and outline width together.
 */
using Il2CppTMPro;
using UnityEngine;

namespace RumbleFlightTrainer
{
    internal readonly record struct HeadingTextStyle(HudRgb Color, float ValueSize, float OutlineWidth);
}
