namespace RumbleFlightTrainer;

using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Il2CppRUMBLE.MoveSystem;

// CombatManager's coroutines are nested types of a closure class. The
// original routine type is used when it still exists; otherwise the generated
// routine types are ordered by their numeric name suffix and one is picked by
// index. The chosen type must declare a MoveNext and an __4__this property of
// its closure class.
internal sealed partial class CombatRoutine
{
    private const BindingFlags AnyNested =
        BindingFlags.NonPublic | BindingFlags.Public;
    private const string GeneratedPrefix = "ObjectCompilerGenerated";

    private readonly Func<object, object> owner;

    private CombatRoutine(Type type, Func<object, object> owner)
    {
        Type = type;
        this.owner = owner;
    }

    public Type Type { get; }

    public object Owner(object routine) => this.owner(routine);

    public static CombatRoutine? Find(
        string closureClass,
        string originalName,
        int generatedIndex,
        int generatedCount,
        out string description)
    {
        var closure = typeof(CombatManager)
            .GetNestedType(closureClass, AnyNested);
        if (closure is null)
        {
            description = closureClass + " is missing";
            return null;
        }

        var nested = closure.GetNestedTypes(AnyNested);
        // A type with the original name always takes precedence over picking by index.
        var exact = nested.FirstOrDefault(type => type.Name == originalName);
        if (exact is not null)
        {
            return Wrap(
                exact,
                closureClass + "." + originalName,
                out description);
        }

        // The types are sorted by the number at the end of the name, not by text, so a suffix of
        // 10 sorts after 9 instead of before 2.
        var generated = nested
            .Where(type => type.Name.StartsWith(
                    GeneratedPrefix,
                    StringComparison.Ordinal))
            .OrderBy(NameSuffix)
            .ToArray();
        // The count must match exactly, because an index only picks the intended routine when the
        // set of generated types is what was expected.
        if (generated.Length != generatedCount ||
            generatedIndex >= generated.Length)
        {
            description = closureClass +
                " has " + generated.Length +
                " generated routine types, expected " + generatedCount;
            return null;
        }

        exact = generated[generatedIndex];
        return Wrap(
            exact,
            closureClass + "." + exact.Name +
                " (stands in for " + originalName + ")",
            out description);
    }

    /// <summary>
    /// Reads the trailing digits of the name, so "ObjectCompilerGenerated12" gives 12. No trailing
    /// digits, or a number too large for int, gives -1, which sorts first.
    /// </summary>
#if REPEATED_COPY // built from CombatRoutine.cs
    private static int NameSuffix(Type type)
    {
        var length = type.Name.Length;
        var start = length;
        while (start > 0 && char.IsDigit(type.Name[start - 1]))
            start--;
        return int.TryParse(
                type.Name.AsSpan(start, length - start),
                out var index)
            ? index
            : -1;
    }
#endif

    private static CombatRoutine? Wrap(
        Type type,
        string description,
        out string result)
    {
        var declaringClosure = type.DeclaringType;
        var moveNext = type.GetMethod(
            nameof(IEnumerator.MoveNext),
            BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.DeclaredOnly,
            null,
            Type.EmptyTypes,
            null);
        var owner = type.GetProperty(
            "__4__this",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // The property must be of the declaring closure type, so Owner always returns that
        // closure's instance.
        if (moveNext is null || owner is null ||
            owner.PropertyType != declaringClosure)
        {
            result = description +
                " lacks MoveNext or an __4__this of its closure class";
            return null;
        }

        // The getter is compiled once so that each Owner call avoids reflection. Passing an object
        // that is not of Type makes the cast throw.
        var routine = Expression.Parameter(typeof(object));
        var getOwner = Expression.Lambda<Func<object, object>>(
            Expression.Property(
                Expression.Convert(routine, type),
                owner),
            routine).Compile();
        result = description;
        return new CombatRoutine(type, getOwner);
    }
}
