namespace FlashView.Core.Imaging;

/// <summary>
/// One marker segment of a JPEG stream, with absolute stream offsets: <see cref="MarkerStart"/> is the
/// 0xFF of the marker, <see cref="DataStart"/> the payload after the 2-byte length field.
/// </summary>
public readonly record struct JpegSegment(byte Marker, long MarkerStart, long DataStart, int DataLength)
{
    public long SegmentEnd => DataStart + DataLength;
}
