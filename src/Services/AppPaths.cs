namespace Thexder.Utils;

/// <summary>Where the program keeps its log, saves and settings: a folder of the user's own.</summary>
internal static class AppPaths
{
    /// <summary>The per-user application data folder, named after the root namespace.</summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        typeof(AppPaths).Namespace!.Split('.')[0]);

    public static string LogDirectory => Path.Combine(Root, "Logs");

    public static string SaveDirectory => Path.Combine(Root, "Saves");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
}
