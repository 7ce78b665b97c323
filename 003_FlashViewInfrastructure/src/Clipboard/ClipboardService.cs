using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.Core.Abstractions;
using FlashView.Infrastructure.Imaging;

namespace FlashView.Infrastructure.Clipboard;

/// <summary>
/// Adapter fuer die STA-Zwischenablage. Dekodiert das Bild ueber den injizierten
/// <see cref="IImageDecoder"/> (Default: <see cref="WicJpegDecoder"/>), friert es auf dem
/// Aufrufer-Thread ein und uebergibt es an einen dedizierten STA-Thread. Zugriffe auf die
/// Zwischenablage werden bei <see cref="COMException"/> mit Backoff wiederholt.
/// </summary>
public sealed class ClipboardService : IClipboardService, IDisposable
{
    /// <summary>Retry-Fenster: 20 Versuche, Backoff 20 ms verdoppelnd, cap 250 ms.</summary>
    private const int MaxAttempts = 20;
    private static readonly TimeSpan BackoffStart = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan BackoffMax = TimeSpan.FromMilliseconds(250);

    private readonly Thread _staThread;
    private Dispatcher? _staDispatcher;
    private readonly IImageDecoder _decoder;
    private readonly ManualResetEventSlim _ready = new(false);

    /// <param name="dispatcher">Wird nicht verwendet.</param>
    /// <param name="decoder">
    /// Decoder fuer das Bild. Default (null) waehlt einen eigenen <see cref="WicJpegDecoder"/>.
    /// </param>
    public ClipboardService(Dispatcher? dispatcher = null, IImageDecoder? decoder = null)
    {
        _decoder = decoder ?? new WicJpegDecoder();
        _staThread = new Thread(StaThreadBody)
        {
            IsBackground = true,
            Name = "FlashView.Clipboard.STA",
        };
        _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();
        // Blocks until the STA thread has published its dispatcher; without this wait, a copy
        // issued right after construction would find no dispatcher.
        _ready.Wait();
    }

    private void StaThreadBody()
    {
        _staDispatcher = Dispatcher.CurrentDispatcher;
        _ready.Set();
        // Runs the message loop until Dispose shuts the dispatcher down; the thread is a
        // background thread, so it never keeps the process alive.
        Dispatcher.Run();
    }

    public async Task CopyImageAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        var decoded = await _decoder.DecodeAsync(imagePath, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (decoded.NativeSource is not BitmapSource bitmap)
            throw new InvalidOperationException($"Decoder lieferte kein Bitmap: {imagePath}");

        // Auf dem Aufrufer-Thread EINMALIG einfrieren, damit der STA-Thread das Bitmap
        // nutzen darf. Ein nicht einfrierbares Bitmap schlaegt hier laut fehl, statt
        // still kaputt an den STA-Thread weitergereicht zu werden.
        if (!bitmap.IsFrozen)
        {
            if (!bitmap.CanFreeze)
                throw new InvalidOperationException($"Bitmap laesst sich nicht einfrieren und kann den STA-Thread nicht erreichen: {imagePath}");
            bitmap.Freeze();
        }

        await RunWithRetryAsync(() =>
        {
            var data = new DataObject();
            data.SetImage(bitmap);
            // Clears first so no earlier formats stay next to the new data; copy: true keeps the
            // data after this process exits.
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetDataObject(data, copy: true);
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task CopyPathAsync(string imagePath, CancellationToken cancellationToken = default) =>
        RunWithRetryAsync(() =>
        {
            var data = new DataObject();
            data.SetText(imagePath, TextDataFormat.UnicodeText);
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetDataObject(data, copy: true);
        }, cancellationToken);

    private async Task RunWithRetryAsync(Action action, CancellationToken cancellationToken)
    {
        var delay = BackoffStart;
        // Delays run 20, 40, 80, 160, then 250 ms. At most 19 waits, about 4.05 s in total, come
        // before the 20th failure propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Send priority runs the action ahead of other work already queued on the STA
                // thread.
                await _staDispatcher!.InvokeAsync(action, DispatcherPriority.Send, cancellationToken);
                return;
            }
            // Zwischenablage belegt: begrenzt mit wachsendem Abstand erneut versuchen.
            catch (COMException) when (attempt < MaxAttempts && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                var doubled = delay + delay;
                delay = doubled > BackoffMax ? BackoffMax : doubled;
            }
        }
    }

    public void Dispose()
    {
        _staDispatcher?.InvokeShutdown();
        _ready.Dispose();
    }
}
