/*
 * Reads and writes unsigned 16- and 32-bit integers at a byte offset, with the flag choosing
 * little- or big-endian order. Each call slices exactly 2 or 4 bytes at pos, so an offset too near
 * the end throws rather than touching other bytes.
 */
using System;
using System.Buffers.Binary;

namespace FlashView.Core.Imaging;

/// <summary>Endian-Zugriff (Lesen und Schreiben) auf Byte-Spans; <c>le</c>
/// waehlt Little-Endian, sonst Big-Endian.</summary>
public static class EndianBytes
{
    public static ushort U16(ReadOnlySpan<byte> b, int pos, bool le)
        => le
            ? BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(pos, 2))
            : BinaryPrimitives.ReadUInt16BigEndian(b.Slice(pos, 2));

    public static uint U32(ReadOnlySpan<byte> b, int pos, bool le)
        => le
            ? BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(pos, 4))
            : BinaryPrimitives.ReadUInt32BigEndian(b.Slice(pos, 4));

    /// <summary>
    /// Reinterprets the raw bits without a range check: bytes FF FF FF FF read as 4294967295 and
    /// come back as -1.
    /// </summary>
    public static int I32(ReadOnlySpan<byte> b, int pos, bool le)
        => unchecked((int)U32(b, pos, le));

    public static void WriteU16(Span<byte> b, int pos, ushort v, bool le)
    {
        if (le)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(b.Slice(pos, 2), v);
            // Without this return, the big-endian write below would overwrite the same two bytes.
            return;
        }

        BinaryPrimitives.WriteUInt16BigEndian(b.Slice(pos, 2), v);
    }

    public static void WriteU32(Span<byte> b, int pos, uint v, bool le)
    {
        if (le)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(b.Slice(pos, 4), v);
            return;
        }

        BinaryPrimitives.WriteUInt32BigEndian(b.Slice(pos, 4), v);
    }
}
