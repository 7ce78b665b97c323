using System.Runtime.InteropServices;

namespace FlashView.App.Services;

/// <summary>What the program tells a server about itself: the User-Agent of its web calls.</summary>
internal static class Telemetry
{
    /// <summary>"FlashView/1.2.3 (Windows NT 10.0.22631.0; X64)": the same string on every call of one install.</summary>
    public static string BuildUserAgent(Version appVersion)
        => $"FlashView/{UpdateChecker.Display(appVersion)} ({Environment.OSVersion.VersionString}; {RuntimeInformation.OSArchitecture})";
}
