using System.Diagnostics;
using System.Windows.Media.Imaging;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Imaging;
using FlashView.Infrastructure.Psd;

namespace FlashView.App.Services;

/// <summary>Result of a hand-over: whether it worked, the error text when not, and the file written.</summary>
public sealed record HandoverResult(bool Ok, string? Error, string HandoverPath);

/// <summary>
/// Hands a photo to an external editor: writes a hand-over copy beside it under the first free
/// <c>{base}_ext{N}</c> name (<see cref="ExternalEditNaming.HandoverName"/>), as a flat PSD for
/// editors that save PSDs and as a JPEG otherwise, then starts the editor on that copy. The
/// original is never handed over itself.
/// </summary>
public static class ExternalEditService
{
    public static HandoverResult Handover(ImageEntry entry, ExternalEditor editor, ExifValues? exif)
    {
        var format = editor.SupportsPsd ? HandoverFormat.Psd : HandoverFormat.Jpeg;
        var path = FreeHandoverPath(entry, format);
        try
        {
            bool jpegSource = SupportedFormats.IsJpeg(entry.Extension);
            if (format == HandoverFormat.Jpeg && jpegSource)
            {
                File.Copy(entry.Path, path);
            }
            else
            {
                var decoded = new WicJpegDecoder().DecodeAsync(entry.Path, null).GetAwaiter().GetResult();
                var image = (BitmapSource)decoded.NativeSource;
                // A JPEG keeps its own EXIF block; other sources get one built from the cached values.
                byte[]? exifBlock = jpegSource
                    ? PsdExif.ExtractFromJpeg(entry.Path)
                    : PsdExif.Build(exif?.DateTaken, "", exif?.Camera ?? "");
                if (format == HandoverFormat.Psd)
                    PsdWriter.WriteFlatRgb(path, image, SrgbProfile.TryLoad(), exifBlock);
                else
                    AtomicFile.Write(path, s => s.Write(PsdBakeService.EncodeJpeg(image,
                        exifBlock is null ? null : PsdExif.Normalize(exifBlock, image.PixelWidth, image.PixelHeight))));
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Uebergabe an " + editor.DisplayName + " fehlgeschlagen: " + entry.Path, ex);
            return new HandoverResult(false, ex.Message, path);
        }

        try
        {
            var start = new ProcessStartInfo(editor.ExePath) { UseShellExecute = false };
            foreach (var arg in editor.LaunchArgs ?? []) start.ArgumentList.Add(arg);
            start.ArgumentList.Add(path);
            Process.Start(start)?.Dispose();
            AppLog.Info("Uebergeben an " + editor.DisplayName + ": " + path);
            return new HandoverResult(true, null, path);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Editor-Start fehlgeschlagen: " + editor.ExePath, ex);
            return new HandoverResult(false, ex.Message, path);
        }
    }

    /// <summary>The first <c>{base}_ext{N}</c> name in the photo's folder that no file holds yet.</summary>
    private static string FreeHandoverPath(ImageEntry entry, HandoverFormat format)
    {
        for (int index = 1; ; index++)
        {
            var name = ExternalEditNaming.HandoverName(entry.FileName, index);
            var path = Path.Combine(entry.FolderPath, format == HandoverFormat.Psd ? name : Path.ChangeExtension(name, ".jpg"));
            if (!File.Exists(path)) return path;
        }
    }
}
