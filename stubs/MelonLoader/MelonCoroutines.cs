// Stand-in for the mod loader: coroutines, stepped once a frame by the host.
using System.Collections;

namespace MelonLoader;

public static class MelonCoroutines
{
    // Each running coroutine is a stack of enumerators; a yielded IEnumerator runs nested on top.
    private static readonly List<Stack<IEnumerator>> running = new();

    /// <summary>Runs the routine up to its first yield now; the rest runs one step a frame. Returns the token for Stop.</summary>
    public static object Start(IEnumerator routine)
    {
        var coroutine = new Stack<IEnumerator>();
        coroutine.Push(routine);
        running.Add(coroutine);
        Step(coroutine);
        return coroutine;
    }

    public static void Stop(object coroutine)
    {
        if (coroutine is Stack<IEnumerator> stack)
            running.Remove(stack);
    }

    /// <summary>Host: advances every running coroutine by one frame. Any yielded value other than an IEnumerator waits one frame.</summary>
    public static void StepForHost()
    {
        foreach (Stack<IEnumerator> coroutine in running.ToArray())
            if (running.Contains(coroutine))
                Step(coroutine);
    }

    private static void Step(Stack<IEnumerator> coroutine)
    {
        try
        {
            while (coroutine.Count > 0)
            {
                IEnumerator top = coroutine.Peek();
                if (!top.MoveNext())
                {
                    coroutine.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine.Push(nested);
                    continue;
                }
                return;
            }
        }
        catch (Exception error)
        {
            MelonLogger.Error($"Coroutine failed: {error}");
        }
        running.Remove(coroutine);
    }
}
