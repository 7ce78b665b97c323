using System.Buffers.Binary;
using System.Text;

namespace FlashView.Tests.Infrastructure;

/// <summary>Builds the small container files the tests read: JPEGs, TIFF blocks, ISO-BMFF boxes.</summary>
internal static class Fixtures
{
    /// <summary>Entry value pointing at IFDs of the same block (SubIFDs, the Exif IFD).</summary>
    public sealed record Ifd(params int[] Index);

    /// <summary>A 32×16 JPEG with the given frame marker (0xC0 baseline, 0xC3 lossless), optional EXIF
    /// (a TIFF block) and <paramref name="scanBytes"/> bytes of scan data.</summary>
    public static byte[] Jpeg(int scanBytes, byte frame = 0xC0, byte[]? exif = null)
    {
        var b = new List<byte> { 0xFF, 0xD8 };
        if (exif is not null)
            b.AddRange([0xFF, 0xE1, .. BE16(exif.Length + 8), .. "Exif\0\0"u8, .. exif]);
        b.AddRange([0xFF, frame, 0x00, 0x0B, 0x08, 0x00, 0x10, 0x00, 0x20, 0x01, 0x01, 0x11, 0x00]);
        b.AddRange([0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00]);
        b.AddRange(Enumerable.Repeat((byte)0x55, scanBytes));
        b.AddRange([0xFF, 0xD9]);
        return [.. b];
    }

    /// <summary>
    /// A little-endian TIFF block. Each IFD lists (tag, type, value); a value is a uint, a string, a
    /// (num, den) rational, a uint[], an <see cref="Ifd"/>, or a byte[] blob that the entry points at.
    /// IFD 0 and the others marked chained are linked by next-IFD offsets.
    /// </summary>
    public static byte[] Tiff(params (bool Chained, (ushort Tag, ushort Type, object Value)[] Entries)[] ifds)
    {
        var tables = new int[ifds.Length];
        int end = 8;
        for (int i = 0; i < ifds.Length; i++)
        {
            tables[i] = end;
            end += 6 + 12 * ifds[i].Entries.Length;
        }
        var head = new byte[end];
        var values = new List<byte>();
        ((byte[])[0x49, 0x49, 0x2A, 0, 8, 0, 0, 0]).CopyTo(head, 0);
        for (int i = 0; i < ifds.Length; i++)
        {
            var entries = ifds[i].Entries;
            var table = head.AsSpan(tables[i]);
            BinaryPrimitives.WriteUInt16LittleEndian(table, (ushort)entries.Length);
            for (int j = 0; j < entries.Length; j++)
            {
                var (tag, type, value) = entries[j];
                byte[] bytes = value switch
                {
                    uint v => type == 3 ? BitConverter.GetBytes((ushort)v) : BitConverter.GetBytes(v),
                    string s => Encoding.ASCII.GetBytes(s + "\0"),
                    ValueTuple<int, int> r => [.. BitConverter.GetBytes(r.Item1), .. BitConverter.GetBytes(r.Item2)],
                    uint[] a => [.. a.SelectMany(v => type == 3 ? BitConverter.GetBytes((ushort)v) : BitConverter.GetBytes(v))],
                    Ifd ifd => [.. ifd.Index.SelectMany(k => BitConverter.GetBytes(tables[k]))],
                    byte[] blob => blob,
                    _ => throw new ArgumentException(value.ToString()),
                };
                int count = value switch { string or byte[] when type is 2 or 7 => bytes.Length, uint[] a => a.Length, Ifd ifd => ifd.Index.Length, _ => 1 };
                var cell = table[(2 + 12 * j)..];
                BinaryPrimitives.WriteUInt16LittleEndian(cell, tag);
                BinaryPrimitives.WriteUInt16LittleEndian(cell[2..], type);
                BinaryPrimitives.WriteInt32LittleEndian(cell[4..], count);
                if (value is not byte[] && bytes.Length <= 4)
                {
                    bytes.CopyTo(cell[8..]);
                    continue;
                }
                BinaryPrimitives.WriteInt32LittleEndian(cell[8..], end + values.Count);
                values.AddRange(bytes);
            }
            int next = Array.FindIndex(ifds, i + 1, x => x.Chained);
            if ((i == 0 || ifds[i].Chained) && next > 0)
                BinaryPrimitives.WriteInt32LittleEndian(table[(2 + 12 * entries.Length)..], tables[next]);
        }
        return [.. head, .. values];
    }

    /// <summary>An ISO-BMFF box: 32-bit size, type, body.</summary>
    public static byte[] Box(string type, params byte[][] body)
        => [.. BE32(8 + body.Sum(p => p.Length)), .. Encoding.ASCII.GetBytes(type), .. body.SelectMany(p => p)];

    public static byte[] BE16(int v) => [(byte)(v >> 8), (byte)v];

    public static byte[] BE32(long v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    public static string Write(string name, byte[] data)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("fv").FullName, name);
        File.WriteAllBytes(path, data);
        return path;
    }
}
