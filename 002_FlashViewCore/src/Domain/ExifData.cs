/*
 * Holds preformatted image metadata as nullable text fields, where null marks a value that is
 * absent.
 */
namespace FlashView.Core.Domain;

/// <summary>friendly-formatted EXIF metadata.</summary>
public sealed record ExifData(
   string? Camera,
   string? Lens,
   string? FocalLength,
   string? Aperture,
   string? ShutterSpeed,
   string? Iso,
   string? ExposureBias,
   string? DateTaken,
   string? FileDate,
   string? PixelSize,
   string? FileSize,
   string? Artist,
   string? Copyright)
{
   /// <summary>
   /// True if at least one of the thirteen fields is non-null. An empty string still counts as
   /// present, so a record whose fields are all empty strings reports true.
   /// </summary>
   public bool HasAny =>
      Camera != null || Lens != null || FocalLength != null || Aperture != null ||
      ShutterSpeed != null || Iso != null || ExposureBias != null ||
      DateTaken != null || FileDate != null || PixelSize != null ||
      FileSize != null || Artist != null || Copyright != null;
}
