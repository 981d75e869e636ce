// Stand-in for the mod loader: its directories, rooted at the current directory.
namespace MelonLoader.Utils;

public static class MelonEnvironment
{
    /// <summary>UserData under the current directory, where mods keep their settings and files.</summary>
    public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
}
