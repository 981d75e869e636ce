/*
 * Resolves, by reflection, the properties of a move routine's type and of its nested closure type
 * that hold the modifier's processor, configuration, structure, rigidbody, reach values, head and
 * hand transforms and PID controllers, then reads them from live instances. Find builds the
 * bindings and turns any thrown error into a null result, with the message as the description.
 * Required members throw during construction. Optional and local members that fail to resolve are
 * recorded as missing, appended to the description, and later read as null. The flick flag selects
 * which extra members are bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppRUMBLE.MoveSystem;
using Il2CppRUMBLE.Utilities;
using UnityEngine;

namespace RumbleFlightTrainer;

internal sealed class ModifierRoutineBindings
{
    private readonly CombatRoutine routine;
    private readonly System.Reflection.PropertyInfo processor;
    private readonly System.Reflection.PropertyInfo configuration;
    private readonly System.Reflection.PropertyInfo display;
    private readonly System.Reflection.PropertyInfo structure;
    private readonly System.Reflection.PropertyInfo body;
    private readonly System.Reflection.PropertyInfo reach;
    private readonly System.Reflection.PropertyInfo reachOffset;
    private readonly System.Reflection.PropertyInfo head;
    private readonly System.Reflection.PropertyInfo velocityPid;
    private readonly System.Reflection.PropertyInfo hand;
    private readonly System.Reflection.PropertyInfo leftHand;
    private readonly System.Reflection.PropertyInfo rightHand;
    private readonly System.Reflection.PropertyInfo target;
    private readonly System.Reflection.PropertyInfo angularPid;
    private readonly System.Reflection.PropertyInfo rootYaw;
    private readonly System.Reflection.PropertyInfo chest;
    private readonly List<string> missing = new();

    /// <summary>
    /// The closure property must resolve first because its type supplies structure, rb, n and n2;
    /// if no closure is found, construction throws rather than continuing.
    /// </summary>
    private ModifierRoutineBindings(CombatRoutine routine, Type modifier, bool flick)
    {
        this.routine = routine;
        Type movement = routine.Type;
        processor = Require<IProcessor>(movement, "processor");
        configuration = Require<StackConfiguration>(movement, "config");
        display = Closure(movement, modifier)
            ?? throw new MissingMemberException(movement.FullName, "__8__N (closure)");
        Type closure = display.PropertyType;
        structure = Require<Structure>(closure, "structure");
        body = Require<Rigidbody>(closure, "rb");
        reach = Require<float>(closure, "n");
        reachOffset = Require<float>(closure, "n2");
        // Flick routines bind a local named head, while other routines bind headTransform; either
        // way a miss is only recorded, and Head then returns null.
        head = Local<Transform>(movement, flick ? "head" : "headTransform");
        velocityPid = Local<PIDControllerVelocity>(movement, "velocityPIDController");
        if (flick)
        {
            leftHand = Optional<Transform>(closure, "leftHand");
            rightHand = Optional<Transform>(closure, "rightHand");
            target = Local<Quaternion>(movement, "targetFlickRotation");
            angularPid = Local<PIDControllerAngularVelocity>(movement, "angularVelocityPIDController");
            rootYaw = Local<float>(movement, "currentRootY");
            chest = Optional<Transform>(closure, "chest");
        }
        else
        {
            // Only non-flick routines bind a hand transform; flick routines leave Hand returning
            // null and read leftHand and rightHand from the closure instead.
            hand = Local<Transform>(movement, "handTransform");
        }
    }

    public static ModifierRoutineBindings? Find(Type modifier, out string description)
    {
        try
        {
            // A null routine ends with null bindings and whatever description the lookup supplied.
            CombatRoutine? routine = CombatRoutine.Find(modifier, out description);
            if (routine is null) return null;
            var result = new ModifierRoutineBindings(routine, modifier,
                modifier == typeof(FlickModifier));
            // Partial bindings are still returned, with the unresolved names listed, e.g.
            // "(missing chest)".
            if (result.missing.Count > 0)
                description += " (missing " + string.Join(", ", result.missing) + ")";
            return result;
        }
        catch (Exception exception)
        {
            // This also catches MissingMemberException from Require or the closure lookup, so a
            // failed binding yields null with that message.
            description = exception.Message;
            return null;
        }
    }

    public Type Type => routine.Type;
    public IReadOnlyList<string> Missing => missing;
    public bool HasTarget => target is not null;

    /// <summary>
    /// The direct cast throws if the owner is not a T rather than yielding null.
    /// </summary>
    public T? Modifier<T>(object instance) where T : class => (T?)routine.Owner(instance);
    /// <summary>
    /// Processor and configuration were required at construction, so their properties are never
    /// null here.
    /// </summary>
    public IProcessor Processor(object instance) => (IProcessor)processor.GetValue(instance)!;
    public StackConfiguration Configuration(object instance) =>
        (StackConfiguration)configuration.GetValue(instance)!;
    public object? Display(object instance) => display.GetValue(instance);
    /// <summary>
    /// Closure readers return null or 0 for a null closure instead of calling the reflected getter.
    /// </summary>
    public Structure? Structure(object? closure) =>
        closure is null ? null : (Structure)structure.GetValue(closure)!;
    public Rigidbody? Body(object? closure) =>
        closure is null ? null : (Rigidbody)body.GetValue(closure)!;
    public float Reach(object? closure) => closure is null ? 0f : (float)reach.GetValue(closure)!;
    public float ReachOffset(object? closure) => closure is null ? 0f : (float)reachOffset.GetValue(closure)!;
    public Transform? Head(object instance) => (Transform?)head?.GetValue(instance);
    public Transform? Hand(object instance) => (Transform?)hand?.GetValue(instance);
    public Transform? LeftHand(object? closure) =>
        closure is null ? null : (Transform?)leftHand?.GetValue(closure);
    public Transform? RightHand(object? closure) =>
        closure is null ? null : (Transform?)rightHand?.GetValue(closure);
    /// <summary>
    /// Unlike the other accessors, an unresolved member throws here, because a Quaternion has no
    /// null to report.
    /// </summary>
    public Quaternion Target(object instance) =>
        target is null
            ? throw new InvalidOperationException("the flick target rotation is not available in this game version")
            : (Quaternion)target.GetValue(instance)!;
    public PIDControllerVelocity? VelocityPid(object instance) =>
        (PIDControllerVelocity?)velocityPid?.GetValue(instance);
    public PIDControllerAngularVelocity? AngularPid(object instance) =>
        (PIDControllerAngularVelocity?)angularPid?.GetValue(instance);
    /// <summary>
    /// Unresolved members, non-float values, and NaN or infinite values all read as null.
    /// </summary>
    public float? RootYaw(object instance)
    {
        object? raw = rootYaw?.GetValue(instance);
        return raw is float value && float.IsFinite(value) ? value : null;
    }
    public Transform? Chest(object? closure) =>
        closure is null ? null : (Transform?)chest?.GetValue(closure);

    /// <summary>
    /// The type must match exactly; an absent property or a different type throws, so the result is
    /// never null.
    /// </summary>
    private static System.Reflection.PropertyInfo Require<T>(Type type, string name)
    {
        var property = type.GetProperty(name);
        if (property?.PropertyType != typeof(T))
            throw new MissingMemberException(type.FullName, name + " (" + typeof(T).Name + ")");
        return property;
    }

    private System.Reflection.PropertyInfo? Optional<T>(Type type, string name)
    {
        var property = type.GetProperty(name);
        if (property?.PropertyType == typeof(T)) return property;
        missing.Add(name);
        return null;
    }

    // Older game/Il2CppInterop versions used the desired property name for local
    // roots; newer versions append IL's implementation-local suffix and can renumber
    // closure properties such as _elements_5__3.
    private System.Reflection.PropertyInfo? Local<T>(Type type, string name)
    {
        // Accepts the plain name or the suffixed form, e.g. headTransform or _headTransform_5__2;
        // zero or several typed matches count as missing.
        var pattern = new Regex("^_" + Regex.Escape(name) + "_5__[0-9]+$");
        System.Reflection.PropertyInfo[] matches = type.GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(property => property.PropertyType == typeof(T) &&
                               (pattern.IsMatch(property.Name) || property.Name == name))
            .ToArray();
        if (matches.Length == 1) return matches[0];
        missing.Add(name);
        return null;
    }

    /// <summary>
    /// Accepts a public instance property whose type is nested in the modifier type and has
    /// structure and rb properties of the expected types.
    /// </summary>
    private static System.Reflection.PropertyInfo? Closure(Type type, Type modifier)
    {
        System.Reflection.PropertyInfo[] matches = type.GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(property => property.PropertyType.DeclaringType == modifier &&
                               property.PropertyType.GetProperty("structure")?.PropertyType ==
                               typeof(Structure) &&
                               property.PropertyType.GetProperty("rb")?.PropertyType ==
                               typeof(Rigidbody))
            .ToArray();
        if (matches.Length == 1) return matches[0];

        // Fallback for older layouts that uniquely kept Il2CppInterop's displayClassN name.
        var numbered = new Regex("^__8__[0-9]+$");
        // With several candidates, the first __8__-numbered one wins; if none is numbered, or
        // there are no candidates, the result is null and the constructor throws.
        return matches.FirstOrDefault(property => numbered.IsMatch(property.Name));
    }
}
