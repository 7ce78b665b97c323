/*
 * Tests the PSD round-trip helpers. PsdBakeService.IsFresh compares the PSD with its baked image
 * by write time. PsdFolderWatcher calls its callback with the full path of a PSD saved in a
 * watched folder or its subfolders.
 */
using FlashView.App.Services;
using FlashView.Core.Editing;

namespace FlashView.Tests.Editing;

public class PsdBakeTests
{
    [Fact]
    public void Psd_bake_is_fresh_while_the_psd_is_not_newer_than_it()
    {
        var dir = Directory.CreateTempSubdirectory("fv-psd").FullName;
        try
        {
            var psd = Path.Combine(dir, "a_ext.psd");
            // Only the file's existence and its write time matter to these checks.
            File.WriteAllBytes(psd, [0x38, 0x42, 0x50, 0x53]);
            var saved = File.GetLastWriteTimeUtc(psd);
            // There is no baked image yet, so the PSD cannot count as fresh.
            Assert.False(PsdBakeService.IsFresh(psd));

            var bake = ExternalEditNaming.BakeName(psd);
            File.WriteAllBytes(bake, [0xFF, 0xD8]);
            // Giving the bake the PSD's exact time shows that equal times count as fresh.
            File.SetLastWriteTimeUtc(bake, saved);
            Assert.True(PsdBakeService.IsFresh(psd));

            // A PSD two seconds newer than its bake is stale.
            File.SetLastWriteTimeUtc(psd, saved.AddSeconds(2));
            Assert.False(PsdBakeService.IsFresh(psd));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task The_watcher_reports_a_psd_saved_back_in_a_subfolder()
    {
        var dir = Directory.CreateTempSubdirectory("fv-psd").FullName;
        try
        {
            var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            // RunContinuationsAsynchronously keeps the rest of the test off the watcher's callback
            // thread.
            var reported = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var watcher = new PsdFolderWatcher(path => reported.TrySetResult(path));
            watcher.Watch(dir, subfolders: true);

            var psd = Path.Combine(sub, "a_ext.psd");
            File.WriteAllBytes(psd, [0x38, 0x42, 0x50, 0x53]);
            // The callback must deliver the full path of the file saved in the subfolder within
            // five seconds.
            Assert.Equal(psd, await reported.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
