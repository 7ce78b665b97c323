/*
 * Extends the private LivingEditJob record with three optional values, each settable only while
 * the record is created: a decoded bitmap, review metadata and a raw edit session.
 */
using FlashView.Core.Domain;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel
{
    private sealed partial record LivingEditJob
    {
        public System.Windows.Media.Imaging.BitmapSource? FullDecode { get; init; }

        public ReviewMetadata? Review { get; init; }

        public FlashView.Infrastructure.Raw.RawEditSession? RawSession { get; init; }
    }
}
