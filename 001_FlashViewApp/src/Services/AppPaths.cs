namespace FlashView.App.Services;

/// <summary>Where the program's own files and the user's FlashView files live.</summary>
public static class AppPaths
{
    /// <summary>The program folder; bundled files such as the Luts sit beside the exe.</summary>
    public static string AppBaseDir => AppContext.BaseDirectory;

    /// <summary>
    /// The user's FlashView folder in the roaming app data (settings, presets, own Luts, the log);
    /// created on first use so writers can put files straight into it.
    /// </summary>
    public static string AppDataDir { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FlashView")).FullName;
}
