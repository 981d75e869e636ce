/*
 * Declares an immutable value record holding one structure's state: position, velocity, motion,
 * optional drives, rotation and shape data, contact flags, geometry and age.
 */
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.MoveSystem;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Boolean = Il2CppSystem.Boolean;
using Collider = UnityEngine.Collider;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace RumbleFlightTrainer;

/// <summary>
/// Only the first four fields are required. Inertia defaults to 1, not 0. Value equality compares
/// Wire by array reference, not by its contents.
/// </summary>
internal readonly record struct HudHeldStructure(StructureKey Key,
  Vector3 CenterWorld,
  Vector3 VelocityWorld,
  HitWarningMotion Motion,
  ModifierDrive? Hold = null,
  ModifierDrive? Flick = null,
  float Mass = 0f,
  float ContactExtent = 0f,
  System.Numerics.Quaternion Rotation = default,
  Vector3 AngularVelocity = default,
  float Inertia = 1f,
  bool Sphere = false,
  Vector3 HalfExtents = default,
  bool Grounded = false,
  bool InContact = false,
  System.Numerics.Vector3[][]? Wire = null,
  PathMaterial? Material = null,
  ModifierDrive? Hold2 = null,
  Structure? Source = null,
  float Age = 0f,
  float Retain = 0f,
  PathHull? Hull = null,
  Vector3 Acceleration = default,
  Vector3 AngularAcceleration = default,
  bool HasAcceleration = false);
