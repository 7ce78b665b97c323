using System.Windows;
using FlashView.Core.Domain;
using FlashView.Core.Imaging;
using Microsoft.Win32;

namespace FlashView.App.Services;

/// <summary>Outcome of a Photoshop-PSD bake attempt. <c>Unsupported</c> = the file was NOT baked, so the
/// caller can tell the user plainly ("Unsupported Photoshop PSD").</summary>
public enum PsdBakeOutcome { Ok, Unsupported, Busy }
