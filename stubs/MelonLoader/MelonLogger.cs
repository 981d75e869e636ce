// Stand-in for the mod loader: its logger, writing to the console and keeping every line for the host.
namespace MelonLoader;

public static class MelonLogger
{
    /// <summary>Every line written so far, oldest first, as the console shows it. Host and tests read it.</summary>
    public static readonly List<string> Lines = new();

    public static void Msg(string text) => Write(null, null, text);
    public static void Warning(string text) => Write(null, "WARNING", text);
    public static void Error(string text) => Write(null, "ERROR", text);

    private static void Write(string source, string level, string text)
    {
        string line = (source == null ? "" : $"[{source}] ") + (level == null ? "" : $"[{level}] ") + text;
        lock (Lines)
            Lines.Add(line);
        Console.WriteLine(line);
    }

    /// <summary>A logger that prefixes each line with its owner's name.</summary>
    public class Instance
    {
        public readonly string Name;

        public Instance(string name) => Name = name;

        public void Msg(string text) => Write(Name, null, text);
        public void Warning(string text) => Write(Name, "WARNING", text);
        public void Error(string text) => Write(Name, "ERROR", text);
    }
}
