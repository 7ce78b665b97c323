namespace FlashView.Infrastructure.Psd;

/// <summary>
/// PackBits (RLE) für PSD: je Kopf-Byte n — 0..127 ⇒ wörtlicher
/// Lauf von <c>n+1</c> Bytes folgt; -127..-1 ⇒ das folgende Byte
/// <c>1-n</c>-mal; -128 wird übersprungen.
/// </summary>
internal static class PackBits
{
    /// <summary>
    /// Dekodiert <paramref name="src"/>, bis <paramref name="dest"/> gefüllt ist.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> src, Span<byte> dest)
    {
        int s = 0, d = 0;
        while (d < dest.Length)
        {
            if (s >= src.Length)
                throw new InvalidDataException("RLE: Quelle endet zu frueh.");
            sbyte n = (sbyte)src[s++];
            if (n >= 0)
            {
                int run = n + 1;
                // Both ends are checked so truncated or over-long data throws instead of writing
                // past dest.
                if (s + run > src.Length || d + run > dest.Length)
                    throw new InvalidDataException("RLE: Literal-Lauf laeuft ueber.");
                src.Slice(s, run).CopyTo(dest.Slice(d));
                s += run; d += run;
            }
            else if (n != -128)
            {
                // Example: n = -3 repeats the next byte 4 times.
                int run = 1 - n; // 2..128, n negativ
                if (s >= src.Length || d + run > dest.Length)
                    throw new InvalidDataException("RLE: Wiederholungs-Lauf laeuft ueber.");
                dest.Slice(d, run).Fill(src[s++]);
                d += run;
            }
            // n == -128: No-Op
        }
    }

    /// <summary>
    /// Kodiert <paramref name="src"/> nach <paramref name="dest"/>; Rückgabe:
    /// Anzahl geschriebener Bytes. <paramref name="dest"/> muss
    /// MaxEncodedLength(src.Length) Bytes fassen.
    /// </summary>
    public static int Encode(ReadOnlySpan<byte> src, Span<byte> dest)
    {
        int s = 0, d = 0;
        while (s < src.Length)
        {
            // Wiederholungslauf (2..128 gleiche Bytes)
            int run = 1;
            // Capped at 128 because a repeat header can only express 1-n up to 128.
            while (s + run < src.Length && run < 128 && src[s + run] == src[s])
                run++;
            if (run >= 2)
            {
                // Example: run 5 writes header -4, stored as byte 0xFC.
                dest[d++] = (byte)(sbyte)(1 - run);
                dest[d++] = src[s];
                s += run;
                continue;
            }
            // wörtlicher Lauf bis vor die nächste Dreier-Wiederholung, höchstens 128
            int literalStart = s;
            int literalLen = 0;
            while (s < src.Length && literalLen < 128)
            {
                // The literal stops before a run of three equal bytes; a pair alone is cheaper
                // kept inside the literal.
                if (s + 2 < src.Length && src[s] == src[s + 1] && src[s] == src[s + 2])
                    break;
                s++;
                literalLen++;
            }
            // The header is length-1, 0..127. The loop always takes at least one byte, because a
            // single byte was not a repeat.
            dest[d++] = (byte)(literalLen - 1);
            src.Slice(literalStart, literalLen).CopyTo(dest.Slice(d));
            d += literalLen;
        }
        return d;
    }

    /// <summary>
    /// Obergrenze der kodierten Länge für <paramref name="n"/> Eingabebytes.
    /// </summary>
    public static int MaxEncodedLength(int n) => n + (n + 127) / 128 + 1;
}
