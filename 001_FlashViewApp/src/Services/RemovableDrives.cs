using System.IO;

namespace FlashView.App.Services;

/// <summary>A removable volume (SD card / CFexpress / USB drive) the app can offer for import.</summary>
public readonly record struct RemovableDrive(string Root, string Label, long FreeBytes, bool HasDcim);

/// <summary>
/// Enumerates mounted camera-card volumes. Deliberately broader than DriveType.Removable alone:
/// many SD-card readers enumerate their media as a USB fixed-disk device, so they report
/// DriveType.Fixed while still being an ejectable card. Those are distinguished from internal
/// disks by carrying a DCIM folder; a removable drive is a card even without DCIM, and a fixed
/// system volume is never offered.
/// </summary>
public static class RemovableDrives
{
    public static IReadOnlyList<RemovableDrive> List()
    {
        var drives = new List<RemovableDrive>();
        DriveInfo[] all;
        // If drives can't be enumerated, the caller gets an empty list rather than an exception.
        try { all = DriveInfo.GetDrives(); } catch { return drives; }

        var sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
        foreach (var d in all)
        {
            try
            {
                // Network, optical and RAM drives are excluded before any probing.
                if (!MayHoldCard(d.DriveType)) continue;
                var root = d.RootDirectory.FullName;
                // This check runs before IsReady and the DCIM probe, so the system volume is never
                // read.
                if (IsSystemDrive(d.DriveType, root, sysRoot)) continue;
                // An empty reader slot is not ready; reading its label or free space would throw.
                if (!d.IsReady) continue;
                var hasDcim = false;
                // A failed probe counts as no DCIM. A removable drive is still offered, but a
                // fixed one is not.
                try { hasDcim = Directory.Exists(Path.Combine(root, "DCIM")); } catch { }
                if (!IsCardSource(d.DriveType, hasDcim)) continue;
                // For example "CARD (E:\)", or just "E:\" when the volume has no label.
                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.Name : $"{d.VolumeLabel} ({d.Name})";
                drives.Add(new RemovableDrive(root, label, d.AvailableFreeSpace, hasDcim));
            }
            catch { /* unmounted / unreadable volume — skip */ }
        }

        // Drives with DCIM come first, then by root: F: with DCIM sorts before E: without.
        return drives.OrderByDescending(x => x.HasDcim).ThenBy(x => x.Root).ToList();
    }

    internal static bool MayHoldCard(DriveType type) => type is DriveType.Removable or DriveType.Fixed;

    internal static bool IsSystemDrive(DriveType type, string root, string? sysRoot)
        => type == DriveType.Fixed && string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase);

    internal static bool IsCardSource(DriveType type, bool hasDcim)
        => type == DriveType.Removable || (type == DriveType.Fixed && hasDcim);
}
