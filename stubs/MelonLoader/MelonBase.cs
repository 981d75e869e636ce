// Stand-in for the mod loader: the mod base classes with their lifecycle, name, assembly and registry.
using System.Reflection;

namespace MelonLoader;

/// <summary>Names a mod; read from its assembly when present, else the assembly's name is used.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public readonly Type SystemType;
    public readonly string Name;
    public readonly string Version;
    public readonly string Author;

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }
}

/// <summary>The loaded assembly a mod came from.</summary>
public sealed class MelonAssembly
{
    public readonly Assembly Assembly;

    public MelonAssembly(Assembly assembly) => Assembly = assembly;
}

public abstract class MelonBase
{
    private static readonly List<MelonBase> registered = new();

    /// <summary>The mods the host has registered, in registration order.</summary>
    public static IReadOnlyList<MelonBase> RegisteredMelons => registered;

    public MelonInfoAttribute Info { get; }
    public MelonAssembly MelonAssembly { get; }
    public MelonLogger.Instance LoggerInstance { get; }

    protected MelonBase()
    {
        Assembly assembly = GetType().Assembly;
        MelonAssembly = new MelonAssembly(assembly);
        Info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? new MelonInfoAttribute(GetType(), assembly.GetName().Name, assembly.GetName().Version?.ToString(), null);
        LoggerInstance = new MelonLogger.Instance(Info.Name);
    }

    /// <summary>Host: lists this mod in RegisteredMelons, as the loader does before initializing it.</summary>
    public void Register()
    {
        if (!registered.Contains(this))
            registered.Add(this);
    }

    /// <summary>Host: removes this mod from RegisteredMelons.</summary>
    public void Unregister() => registered.Remove(this);

    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnApplicationQuit() { }
    public virtual void OnDeinitializeMelon() { }
}

public abstract class MelonMod : MelonBase
{
}
