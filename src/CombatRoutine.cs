/*
 * Finds one of the game's nested coroutine types by reflection and wraps it with compiled
 * delegates. One delegate reads the closure object held in the type's __4__this property, and
 * another can read an event property on that closure. There are three searches: by the member
 * shape of a given modifier type, by a name pattern among CombatManager's nested closures, and by
 * a closure holding an event property followed by a lookup by name or position. Each search
 * returns null on failure and reports through its out description either what it found or why
 * nothing matched. Native class names are looked up lazily through delegates cached in static
 * fields shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppRUMBLE.MoveSystem;

namespace RumbleFlightTrainer;

// A compiler-generated coroutine of the game, found by reflection, with a reader for its owning closure.
internal sealed partial class CombatRoutine
{
#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    private const BindingFlags AnyNested = BindingFlags.Public | BindingFlags.NonPublic;
#endif
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    private const string GeneratedPrefix = "ObjectCompilerGenerated";
#endif

    /// <summary>
    /// Compiled in Wrap; passing an object that is not of Type throws a cast error.
    /// </summary>
#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    private readonly Func<object, object> owner;
#endif
    private static Func<Type, nint> classPointer;
    private static Func<nint, nint> className;
    /// <summary>
    /// Set before the lookup is tried, so a failed lookup is not repeated and NativeName then
    /// returns null on every later call.
    /// </summary>
    private static bool nativeLookupResolved;
    /// <summary>
    /// Stays null unless AttachEventReader succeeds; while it is null, ReadEvent returns null.
    /// </summary>
    private Func<object, Il2CppObjectBase> readEvent;

#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    private CombatRoutine(Type type, Func<object, object> owner)
    {
        Type = type;
        this.owner = owner;
    }
#endif

#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    public Type Type { get; }
#endif

#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    public object Owner(object routine) => owner(routine);
#endif

    public static CombatRoutine Find(Type modifier, out string description)
    {
        // A match needs a declared parameterless MoveNext returning bool, plus __4__this,
        // processor and config properties of the exact types checked; zero or several matches give
        // null along with the count.
        var matches = modifier.GetNestedTypes(AnyNested).Where(type =>
            type.GetMethod("MoveNext", BindingFlags.DeclaredOnly | AnyInstance, null, Type.EmptyTypes, null)?.ReturnType == typeof(bool)
            && type.GetProperty("__4__this", AnyInstance)?.PropertyType == modifier
            && type.GetProperty("processor", AnyInstance)?.PropertyType == typeof(IProcessor)
            && type.GetProperty("config", AnyInstance)?.PropertyType == typeof(StackConfiguration)).ToArray();
        if (matches.Length == 1) return Wrap(matches[0], matches[0].FullName ?? modifier.Name, out description);
        description = $"found {matches.Length} matching {modifier.Name} coroutines";
        return null;
    }

    public static string OriginalName(Type type)
    {
        try
        {
            foreach (var attribute in type.GetCustomAttributesData())
            {
                var attributeName = attribute.AttributeType.Name;
                var arguments = attribute.ConstructorArguments;
                // Takes the last constructor argument of either checked attribute and keeps the
                // text after the last '+', e.g. "Outer+Inner" gives "Inner".
                if ((attributeName == "ObfuscatedNameAttribute" || attributeName == "OriginalNameAttribute")
                    && arguments.Count > 0
                    && arguments[arguments.Count - 1].Value is string name)
                {
                    var plus = name.LastIndexOf('+');
                    return plus >= 0 ? name.Substring(plus + 1) : name;
                }
            }
        }
        catch
        {
        }
        // Any exception while reading attributes is ignored, so the native class name can still be
        // tried.
        return NativeName(type);
    }

    private static string NativeName(Type type)
    {
        try
        {
            if (!nativeLookupResolved)
            {
                nativeLookupResolved = true;
                var interop = typeof(Il2CppObjectBase).Assembly;
                // Both binding methods are found by name through reflection and are accepted only
                // if they return nint, so a binding library lacking them leaves the delegates
                // null.
                var getPointer = interop.GetType("Il2CppInterop.Runtime.Il2CppClassPointerStore")?.GetMethod(
                    "GetNativeClassPointer", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Type) }, null);
                var getName = interop.GetType("Il2CppInterop.Runtime.IL2CPP")?.GetMethod(
                    "il2cpp_class_get_name", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(nint) }, null);
                if (getPointer?.ReturnType == typeof(nint) && getName?.ReturnType == typeof(nint))
                {
                    classPointer = getPointer.CreateDelegate<Func<Type, nint>>();
                    className = getName.CreateDelegate<Func<nint, nint>>();
                }
            }
            if (classPointer == null || className == null) return null;
            var pointer = classPointer(type);
            if (pointer == IntPtr.Zero) return null;
            var name = className(pointer);
            // A zero class pointer or name pointer yields null; otherwise the native name is read
            // as UTF-8.
            return name == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(name);
        }
        catch
        {
            return null;
        }
    }

    public static CombatRoutine FindByOriginalName(string method, string localFunction, string eventProperty, out string description)
    {
        // For method Foo and local function Bar, the first pattern accepts "<<Foo>g__Bar|12_0>d"
        // and the second accepts "__Foo_g__Bar_12_0_d" or "_Foo_g__Bar_12_0_d".
        var original = new Regex($"^<<{Regex.Escape(method)}>g__{Regex.Escape(localFunction)}\\|[0-9_]+>d$");
        var mangled = new Regex($"^_?_{Regex.Escape(method)}_g__{Regex.Escape(localFunction)}_[0-9_]+_d$");
        var matches = new List<(Type Type, string Name)>();
        // Becomes true once any nested type has a readable name, so the failure text can tell
        // names that are absent from names that matched zero or several times.
        var namesKnown = false;
        foreach (var closure in typeof(CombatManager).GetNestedTypes(AnyNested))
        {
            foreach (var nested in closure.GetNestedTypes(AnyNested))
            {
                // A name that fits the second pattern is taken as it stands, and no attribute or
                // native name is looked up for it.
                if (mangled.IsMatch(nested.Name))
                {
                    namesKnown = true;
                    matches.Add((nested, nested.Name));
                }
                else if (OriginalName(nested) is { } name)
                {
                    namesKnown = true;
                    if (original.IsMatch(name)) matches.Add((nested, name));
                }
            }
        }
        if (matches.Count != 1)
        {
            description = !namesKnown
                ? "original names are not available from these bindings"
                : $"found {matches.Count} CombatManager routines named {method}.{localFunction}, expected 1";
            return null;
        }
        var (type, matchedName) = matches[0];
        var routine = Wrap(type, $"{type.DeclaringType.Name}.{type.Name} ({matchedName})", out description);
        // Both the wrap and the event reader must succeed; otherwise null is returned and the
        // description says which step failed.
        return routine != null && routine.AttachEventReader(eventProperty, ref description) ? routine : null;
    }

    public static CombatRoutine FindByEvent(string eventProperty, Func<Type, bool> closureShape, string originalName,
        int generatedIndex, int generatedCount, out string description)
    {
        // Closures are the CombatManager nested types that have the public event property, pass
        // closureShape and lack a MoveNext, which keeps the coroutine types themselves out.
        var closures = typeof(CombatManager).GetNestedTypes(AnyNested).Where(type =>
            type.GetProperty(eventProperty, BindingFlags.Instance | BindingFlags.Public) != null
            && closureShape(type)
            && type.GetMethod("MoveNext", AnyInstance) == null).ToArray();
        if (closures.Length != 1)
        {
            description = $"found {closures.Length} CombatManager closure classes holding {eventProperty}, expected 1";
            return null;
        }
        // The name of the single closure feeds the lookup by name or by position.
        var routine = Find(closures[0].Name, originalName, generatedIndex, generatedCount, out description);
        return routine != null && routine.AttachEventReader(eventProperty, ref description) ? routine : null;
    }

    private bool AttachEventReader(string eventProperty, ref string description)
    {
        var closure = Type.DeclaringType;
        var property = closure.GetProperty(eventProperty, BindingFlags.Instance | BindingFlags.Public);
        if (property == null)
        {
            description = $"{description}: its closure {closure.Name} has no {eventProperty}";
            return false;
        }
        if (!typeof(Il2CppObjectBase).IsAssignableFrom(property.PropertyType))
        {
            description = $"{closure.Name}.{eventProperty} is a {property.PropertyType.Name}, not an IL2CPP object";
            return false;
        }
        var routine = Expression.Parameter(typeof(object));
        // Builds (object r) => (Il2CppObjectBase)((Closure)((Type)r).__4__this).Event, which is
        // compiled once and reused by ReadEvent.
        var closureValue = Expression.Convert(Expression.Property(Expression.Convert(routine, Type), "__4__this"), closure);
        readEvent = Expression.Lambda<Func<object, Il2CppObjectBase>>(
            Expression.Convert(Expression.Property(closureValue, property), typeof(Il2CppObjectBase)), routine).Compile();
        return true;
    }

    public Il2CppObjectBase ReadEvent(object routine) => readEvent?.Invoke(routine);

#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    public static CombatRoutine Find(string closureClass, string originalName, int generatedIndex, int generatedCount,
        out string description)
    {
        var closure = typeof(CombatManager).GetNestedType(closureClass, AnyNested);
        if (closure == null)
        {
            description = closureClass + " is missing";
            return null;
        }
        var nested = closure.GetNestedTypes(AnyNested);
        // An exact name match wins before any positional choice.
        var named = nested.FirstOrDefault(t => t.Name == originalName);
        if (named != null) return Wrap(named, closureClass + "." + originalName, out description);
        // Prefixed types are ordered by their numeric suffix, not by text, so names ending in 1, 2
        // and 10 sort in that order.
        var generated = nested
            .Where(t => t.Name.StartsWith(GeneratedPrefix, StringComparison.Ordinal))
            .OrderBy(NameSuffix)
            .ToArray();
        // The count must equal generatedCount exactly, so an added or removed routine type fails
        // the lookup instead of shifting which one is chosen.
        if (generated.Length != generatedCount || generatedIndex >= generated.Length)
        {
            description = $"{closureClass} has {generated.Length} generated routine types, expected {generatedCount}";
            return null;
        }
        var chosen = generated[generatedIndex];
        return Wrap(chosen, $"{closureClass}.{chosen.Name} (stands in for {originalName})", out description);
    }
#endif

    private static int NameSuffix(Type type)
    {
        var end = type.Name.Length;
        var start = end;
        while (start > 0 && char.IsDigit(type.Name[start - 1])) start--;
        // A name with no trailing digits, or with too many for an int, gives -1; e.g. a name
        // ending in 12 gives 12.
        return int.TryParse(type.Name.AsSpan(start, end - start), out var suffix) ? suffix : -1;
    }

#if REPEATED_COPY // built from CombatRoutine.ClosureSearch.cs
    private static CombatRoutine Wrap(Type type, string description, out string result)
    {
        var moveNext = type.GetMethod("MoveNext", BindingFlags.DeclaredOnly | AnyInstance, null, Type.EmptyTypes, null);
        var closure = type.GetProperty("__4__this", AnyInstance);
        // The __4__this property must be typed as the declaring closure class, because
        // AttachEventReader looks up the event property on that class.
        if (moveNext == null || closure == null || closure.PropertyType != type.DeclaringType)
        {
            result = description + " lacks MoveNext or an __4__this of its closure class";
            return null;
        }
        var routine = Expression.Parameter(typeof(object));
        var readOwner = Expression.Lambda<Func<object, object>>(
            Expression.Property(Expression.Convert(routine, type), closure), routine).Compile();
        result = description;
        return new CombatRoutine(type, readOwner);
    }
#endif
}
