// Stand-in for the engine UI: UnityAction and UnityEvent, which keep their listeners and call them for real.
namespace UnityEngine.Events;

/// <summary>A callback; a new instance wraps each converted delegate, as the interop layer does.</summary>
public sealed class UnityAction
{
    private readonly Action action;

    public UnityAction(Action action) => this.action = action ?? throw new ArgumentNullException(nameof(action));

    public void Invoke() => action();

    public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
}

public sealed class UnityAction<T0>
{
    private readonly Action<T0> action;

    public UnityAction(Action<T0> action) => this.action = action ?? throw new ArgumentNullException(nameof(action));

    public void Invoke(T0 arg0) => action(arg0);

    public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
}

/// <summary>Listeners in the order they were added; removal matches the same callback instance.</summary>
public abstract class UnityEventBase
{
    private protected readonly List<object> listeners = new();

    private protected void Add(object listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        listeners.Add(listener);
    }

    private protected void Remove(object listener) => listeners.RemoveAll(item => ReferenceEquals(item, listener));

    // A listener added or removed while the event runs takes effect from the next call.
    private protected object[] Snapshot() => listeners.ToArray();
}

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => Add(call);

    public void RemoveListener(UnityAction call) => Remove(call);

    public void Invoke()
    {
        foreach (object listener in Snapshot())
            ((UnityAction)listener).Invoke();
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => Add(call);

    public void RemoveListener(UnityAction<T0> call) => Remove(call);

    public void Invoke(T0 arg0)
    {
        foreach (object listener in Snapshot())
            ((UnityAction<T0>)listener).Invoke(arg0);
    }
}
