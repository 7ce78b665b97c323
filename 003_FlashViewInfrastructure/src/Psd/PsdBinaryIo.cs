/*
 * Reads and writes the big-endian primitives of the PSD format on a stream the caller supplies,
 * and the writer mirrors the reader's layout. Each instance keeps one 8-byte scratch buffer for
 * fixed-size integers, and reads either fill their request completely or throw. Length blocks need
 * a seekable stream: BeginLengthBlock reserves four bytes, and after the payload is written
 * EndLengthBlock must be called with its marker.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace FlashView.Infrastructure.Psd;

/// <summary>
/// Byteweises Lesen der Big-Endian-Strukturen einer PSD-Datei.
/// </summary>
internal sealed class PsdBinaryReader
{
    readonly byte[] _buf = new byte[8];

    public PsdBinaryReader(Stream stream) => Stream = stream;

    public Stream Stream { get; }
    public long Position { get => Stream.Position; set => Stream.Position = value; }

    /// <summary>
    /// Returns a span over the shared scratch buffer, so each value must be decoded before the next
    /// read overwrites it; n must not exceed 8.
    /// </summary>
    ReadOnlySpan<byte> Fill(int n)
    {
        var s = _buf.AsSpan(0, n);
        Stream.ReadExactly(s);
        return s;
    }

    public byte ReadByte()
    {
        int b = Stream.ReadByte();
        if (b < 0) throw new EndOfStreamException();
        return (byte)b;
    }
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Fill(2));
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Fill(4));
    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Fill(4));

    public byte[] ReadBytes(int n)
    {
        var a = new byte[n];
        Stream.ReadExactly(a);
        return a;
    }

    public void Skip(long n) => Stream.Seek(n, SeekOrigin.Current);

    public string ReadSignature() => Encoding.ASCII.GetString(ReadBytes(4));

    /// <summary>Überspringt einen Pascal-String (u8-Länge, auf gerade Länge aufgefüllt).</summary>
    public void SkipPascalString()
    {
        // The length byte and the text are padded to an even total: len 0 makes 1 byte and skips
        // one pad byte, while len 3 makes 4 bytes and skips none.
        byte len = ReadByte();
        Skip(len);
        if ((1 + len) % 2 != 0) Skip(1);
    }

    public string ReadUnicodeString()
    {
        uint n = ReadUInt32();
        // The count is in UTF-16 code units, so this cap limits the read to 2,000,000 bytes and
        // keeps n*2 within int range; trailing NULs are trimmed.
        if (n > 1_000_000) throw new InvalidDataException("Unicode-String unplausibel lang.");
        return Encoding.BigEndianUnicode.GetString(ReadBytes((int)n * 2)).TrimEnd('\0');
    }
}

/// <summary>Byteweises Schreiben, parallel zum Leser.</summary>
internal sealed class PsdBinaryWriter
{
    readonly byte[] _buf = new byte[8];

    public PsdBinaryWriter(Stream stream) => Stream = stream;

    public Stream Stream { get; }
    public long Position { get => Stream.Position; set => Stream.Position = value; }

    public void WriteByte(byte b) => Stream.WriteByte(b);

    public void WriteUInt16(ushort v)
    {
        BinaryPrimitives.WriteUInt16BigEndian(_buf, v);
        Stream.Write(_buf, 0, 2);
    }

    public void WriteInt16(short v)
    {
        BinaryPrimitives.WriteInt16BigEndian(_buf, v);
        Stream.Write(_buf, 0, 2);
    }

    public void WriteUInt32(uint v)
    {
        BinaryPrimitives.WriteUInt32BigEndian(_buf, v);
        Stream.Write(_buf, 0, 4);
    }

    public void WriteBytes(ReadOnlySpan<byte> data) => Stream.Write(data);

    public void WriteAscii(string s) => Stream.Write(Encoding.ASCII.GetBytes(s));

    public void WriteUnicodeString(string s)
    {
        // Writes the count of UTF-16 code units, which is what ReadUnicodeString expects; no
        // terminator is appended.
        WriteUInt32((uint)s.Length);
        WriteBytes(Encoding.BigEndianUnicode.GetBytes(s));
    }

    public void WriteZeros(int n)
    {
        // Zeros go out in chunks of at most 512: n=1300 writes 512, then 512, then 276, and an n
        // of zero or less writes nothing.
        Span<byte> zeros = stackalloc byte[512];
        zeros.Clear();
        while (n > 0)
        {
            int chunk = Math.Min(n, zeros.Length);
            Stream.Write(zeros[..chunk]);
            n -= chunk;
        }
    }

    /// <summary>Schreibt einen 4-Byte-Platzhalter für eine Länge und gibt dessen Position zurück.</summary>
    public long BeginLengthBlock()
    {
        long p = Position;
        WriteUInt32(0);
        return p;
    }

    /// <summary>
    /// Trägt die seit <paramref name="marker"/> geschriebene Länge ein;
    /// die Position steht danach wieder am Ende.
    /// </summary>
    public void EndLengthBlock(long marker)
    {
        long cur = Position;
        Position = marker;
        // The four placeholder bytes are not counted: marker 100 and end position 114 record a
        // length of 10.
        WriteUInt32((uint)(cur - marker - 4));
        Position = cur;
    }
}
