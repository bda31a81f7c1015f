/*
 * Decodes legacy SynLZO-compressed blocks, an LZO-style scheme of literal runs and back-references
 * into already written output. A block starts with a little-endian length header that
 * GetDecompressedLength parses. The public Decompress sizes an exact output array from it, runs
 * the private Decompress, and rejects a result whose length differs. The private Decompress
 * alternates literal runs with ProcessMatchLoop, which calls DecodeMatchToken for each match and
 * copies the short literal tail a match can carry. Every read and write passes bounds checks that
 * raise InvalidDataException, and an optional trace callback receives progress text.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace RawCopy.Core.LegacyImgc;

public static class LegacySynLzoDecoder
{
    /// <summary>
    /// Marker thresholds: tokens from 0x40 are M2 matches, 0x20 to 0x3F are M3 and 0x10 to 0x1F are
    /// M4; lower tokens start literal runs in the outer loop.
    /// </summary>
    private const int M2Marker = 0x40;
    private const int M4Marker = 0x10;
    private const int M3Marker = 0x20;
    /// <summary>
    /// Base distance added to every M4 match, so M4 always reaches at least 16384 bytes back.
    /// </summary>
    private const int M3MaxOffset = 0x4000;
    /// <summary>
    /// Shifting token bit 3 (value 8) left by 11 gives another 16384, selecting the farther half of
    /// the M4 range.
    /// </summary>
    private const int M4OffBits = 11;
    public static byte[] Decompress(ReadOnlySpan<byte> input, Action<string>? trace = null)
    {
        // A declared length of zero returns at once without reading the body.
        int length = GetDecompressedLength(input);
        if (length == 0)
        {
            return Array.Empty<byte>();
        }

        // The array is not zeroed; the length check below ensures a returned array has been fully
        // written.
        byte[] output = GC.AllocateUninitializedArray<byte>(length);
        int written = Decompress(input, output, trace);
        if (written != length)
        {
            throw new InvalidDataException(
                $"Legacy SynLZO block decompressed to {written} bytes instead of the declared {length} bytes.");
        }

        return output;
    }

    /// <summary>
    /// Bit 15 clear: the first word is the length, up to 32767. Bit 15 set: its low 15 bits are
    /// joined with the next word shifted left by 15, e.g. bytes 01 80 02 00 give 1 | (2 &lt;&lt;
    /// 15) = 65537; the largest result is int.MaxValue, so it is never negative.
    /// </summary>
    public static int GetDecompressedLength(ReadOnlySpan<byte> input)
    {
        if (input.Length < 2)
        {
            throw new InvalidDataException("Legacy SynLZO block is too short to contain a length header.");
        }

        ushort length16 = BinaryPrimitives.ReadUInt16LittleEndian(input);
        if ((length16 & 0x8000) == 0)
        {
            return length16;
        }

        if (input.Length < 4)
        {
            throw new InvalidDataException("Legacy SynLZO block is too short to contain the extended length header.");
        }

        return (length16 & 0x7fff) | (BinaryPrimitives.ReadUInt16LittleEndian(input[2..]) << 15);
    }

    /// <summary>
    /// Returns the output position reached. The public overload compares it with the declared
    /// length, so output that stopped early is caught.
    /// </summary>
    private static int Decompress(ReadOnlySpan<byte> input, byte[] output, Action<string>? trace)
    {
        int inPos = 0;
        int outPos = 0;
        // Needs at least two input bytes, which the public overload has already ensured through
        // GetDecompressedLength.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(input);
        if (length == 0)
        {
            return 0;
        }

        inPos += 2;
        if ((length & 0x8000) != 0)
        {
            EnsureAvailable(input, inPos, 2, "extended length header");
            length = (length & 0x7fff) | (BinaryPrimitives.ReadUInt16LittleEndian(input[inPos..]) << 15);
            inPos += 2;
        }

        // Guards the declared length against the caller's buffer; the public overload passes an
        // array of exactly this size.
        if (length > output.Length)
        {
            throw new InvalidDataException("Legacy SynLZO output buffer is too small for the declared decompressed size.");
        }

        int outEnd = length;
        int ipEnd = input.Length;
        // Trace arguments are only built when a callback is supplied, since the null-conditional
        // call skips evaluating them.
        trace?.Invoke($"length={length} inputBytes={input.Length} startInPos={inPos}");
        // A header with no body yields no bytes.
        if (inPos >= ipEnd)
        {
            return outPos;
        }

        // A first byte above 17 encodes a leading literal run of that byte minus 17, e.g. 0x15
        // copies 4 bytes; that run is followed directly by a match marker rather than another
        // literal run.
        int token = input[inPos];
        if (token > 17)
        {
            token -= 17;
            inPos++;
            trace?.Invoke($"initial literal t={token} inPos={inPos} outPos={outPos}");

            CopyLiteral(input, ref inPos, output, ref outPos, token);
            if (inPos >= ipEnd)
            {
                return outPos;
            }

            token = ReadByte(input, ref inPos, "next match marker");
            if (inPos >= ipEnd)
            {
                return outPos;
            }

            // A false result means input ran out, so decoding ends with the output written so far.
            if (!ProcessMatchLoop(input, ref inPos, output, ref outPos, ref token, outEnd, ipEnd, trace))
            {
                return outPos;
            }
        }

        // Each pass reads one marker: values 0x10 and up are matches, lower values start a literal
        // run.
        while (inPos < ipEnd)
        {
            token = ReadByte(input, ref inPos, "literal run or match marker");
            trace?.Invoke($"outer marker token=0x{token:X2} inPos={inPos} outPos={outPos}");

            if (token >= M4Marker)
            {
                if (!ProcessMatchLoop(input, ref inPos, output, ref outPos, ref token, outEnd, ipEnd, trace))
                {
                    break;
                }

                continue;
            }

            // A zero marker extends the run: each further zero byte adds 255 and the first nonzero
            // byte adds 15 plus its value, so marker 00 followed by 00 04 gives 255 + 15 + 4, then
            // 277 literals after the +3 below.
            if (token == 0)
            {
                while (PeekByte(input, inPos, "literal extension") == 0)
                {
                    token += 255;
                    inPos++;
                }

                token += 15 + ReadByte(input, ref inPos, "literal extension tail");
            }

            // Literal runs started here are at least 3 bytes, so marker 5 copies 8 bytes.
            token += 3;
            trace?.Invoke($"literal count={token} inPos={inPos} outPos={outPos}");
            CopyLiteral(input, ref inPos, output, ref outPos, token);
            if (inPos >= ipEnd)
            {
                break;
            }

            // After a literal run the next byte is always read as a match marker.
            token = ReadByte(input, ref inPos, "next match marker");
            if (inPos >= ipEnd || !ProcessMatchLoop(input, ref inPos, output, ref outPos, ref token, outEnd, ipEnd, trace))
            {
                break;
            }
        }

        return outPos;
    }

    /// <summary>
    /// Returns true when a match ends with no trailing literals, handing control back to the outer
    /// loop's literal-or-match marker; returns false once input is exhausted. Until then, matches
    /// and their 1 to 3 trailing literals chain without returning.
    /// </summary>
    private static bool ProcessMatchLoop(
        ReadOnlySpan<byte> input,
        ref int inPos,
        byte[] output,
        ref int outPos,
        ref int token,
        int outEnd,
        int ipEnd,
        Action<string>? trace)
    {
        do
        {
            DecodeMatchToken(input, ref inPos, output, ref outPos, ref token, outEnd, trace);
            if (inPos >= ipEnd)
            {
                return false;
            }

            // The trailing literal count sits in the low two bits of the byte two positions back:
            // the low offset byte for M3 and M4, or the M2 token itself, since M2 consumes just
            // one extra byte.
            EnsureAvailable(input, inPos - 2, 1, "post-match literal count");
            token = input[inPos - 2] & 0x03;
            trace?.Invoke($"post-match trailing={token} inPos={inPos} outPos={outPos}");
            if (token == 0)
            {
                return true;
            }

            CopyLiteral(input, ref inPos, output, ref outPos, token);
            if (inPos >= ipEnd)
            {
                return false;
            }

            // This byte is decoded as a match marker on the next pass; a value below 0x10 makes
            // DecodeMatchToken throw.
            token = ReadByte(input, ref inPos, "next match marker");
        }
        while (inPos < ipEnd);

        return false;
    }

    private static void DecodeMatchToken(
        ReadOnlySpan<byte> input,
        ref int inPos,
        byte[] output,
        ref int outPos,
        ref int token,
        int outEnd,
        Action<string>? trace)
    {
        // The marker byte was already consumed by the caller; its position only feeds error
        // messages.
        int tokenStart = inPos - 1;
        int matchPos;
        int originalToken = token;

        // M2: distance is 1 + token bits 2 to 4 + next byte × 8, and length is (token >> 5) + 1,
        // between 3 and 8. E.g. token 0x45 with next 0x02 gives distance 1 + 1 + 16 = 18 and
        // length 3.
        if (token >= M2Marker)
        {
            byte next = ReadByte(input, ref inPos, "M2 offset byte");
            matchPos = outPos - 1 - ((token >> 2) & 7) - (next << 3);
            token = (token >> 5) + 1;
            // A match that would run past the declared length is shortened to fit instead of
            // failing.
            if (outPos + token > outEnd)
            {
                token = outEnd - outPos;
            }

            trace?.Invoke(
                $"M2 token=0x{originalToken:X2} next=0x{next:X2} matchPos={matchPos} count={token} outPos={outPos}");
            CopyMatch(output, ref outPos, matchPos, token, tokenStart, inPos, originalToken);
            return;
        }

        if (token >= M3Marker)
        {
            // M3: length is token bits 0 to 4 plus 2, with a zero field extended by 255 per zero
            // byte and then 31 plus a tail; e.g. 0x23 copies 5 bytes. Distance is 1 + offset word
            // >> 2, leaving the word's low two bits for the trailing literal count.
            token &= 31;
            if (token == 0)
            {
                while (PeekByte(input, inPos, "M3 length extension") == 0)
                {
                    token += 255;
                    inPos++;
                }

                token += 31 + ReadByte(input, ref inPos, "M3 length tail");
            }

            ushort word = ReadUInt16(input, ref inPos, "M3 offset");
            matchPos = outPos - 1 - (word >> 2);
            trace?.Invoke(
                $"M3 token=0x{originalToken:X2} word=0x{word:X4} baseCount={token} matchPos={matchPos} outPos={outPos}");
        }
        else if (token >= M4Marker)
        {
            // M4: distance is 16384, plus 16384 when token bit 3 is set, plus offset word >> 2,
            // with no extra 1; length is token bits 0 to 2 plus 2, extended like M3 with base 7.
            // E.g. 0x19 with word 0x0008 reaches 32770 bytes back for 3 bytes.
            matchPos = outPos - ((token & 8) << M4OffBits) - M3MaxOffset;
            token &= 7;
            if (token == 0)
            {
                while (PeekByte(input, inPos, "M4 length extension") == 0)
                {
                    token += 255;
                    inPos++;
                }

                token += 7 + ReadByte(input, ref inPos, "M4 length tail");
            }

            ushort word = ReadUInt16(input, ref inPos, "M4 offset");
            matchPos -= word >> 2;
            trace?.Invoke(
                $"M4 token=0x{originalToken:X2} word=0x{word:X4} baseCount={token} matchPos={matchPos} outPos={outPos}");
        }
        else
        {
            throw new InvalidDataException(
                $"Unsupported legacy SynLZO match marker 0x{token:X2} at input offset {tokenStart} with output position {outPos}.");
        }

        // M3 and M4 lengths get their +2 here; M2 has already returned with its own length.
        token += 2;
        if (outPos + token > outEnd)
        {
            token = outEnd - outPos;
        }

        CopyMatch(output, ref outPos, matchPos, token, tokenStart, inPos, originalToken);
    }

    private static void CopyLiteral(ReadOnlySpan<byte> input, ref int inPos, byte[] output, ref int outPos, int count)
    {
        EnsureAvailable(input, inPos, count, "literal bytes");
        EnsureOutput(output, outPos, count, "literal bytes");
        input.Slice(inPos, count).CopyTo(output.AsSpan(outPos, count));
        inPos += count;
        outPos += count;
    }

    /// <summary>
    /// Copies count bytes from earlier output at matchPos; tokenStart, inPos and token only feed
    /// the error text.
    /// </summary>
    private static void CopyMatch(
        byte[] output,
        ref int outPos,
        int matchPos,
        int count,
        int tokenStart,
        int inPos,
        int token)
    {
        if (count < 0)
        {
            throw new InvalidDataException("Legacy SynLZO requested a negative match length.");
        }

        // The source must start inside bytes already written, so a reference before the start or
        // into unwritten output is rejected.
        if (matchPos < 0 || matchPos >= outPos)
        {
            throw new InvalidDataException(
                $"Legacy SynLZO produced an invalid backward match offset at token 0x{token:X2} (tokenStart={tokenStart}, inputPos={inPos}, outputPos={outPos}, matchPos={matchPos}, count={count}).");
        }

        EnsureOutput(output, outPos, count, "match bytes");
        // A bulk span copy is used only when source and destination cannot overlap and the run is
        // at least 6 bytes.
        if (count >= 6 && outPos - matchPos >= count)
        {
            output.AsSpan(matchPos, count).CopyTo(output.AsSpan(outPos, count));
            outPos += count;
            return;
        }

        // The byte-by-byte path lets an overlapping match reread bytes it has just written, e.g.
        // distance 1 with count 4 repeats the last byte four times.
        for (int index = 0; index < count; index++)
        {
            output[outPos++] = output[matchPos + index];
        }
    }

    private static byte ReadByte(ReadOnlySpan<byte> input, ref int offset, string label)
    {
        EnsureAvailable(input, offset, 1, label);
        return input[offset++];
    }

    /// <summary>
    /// Unlike ReadByte, this leaves the offset unchanged so the zero-extension loops can inspect a
    /// byte before consuming it.
    /// </summary>
    private static byte PeekByte(ReadOnlySpan<byte> input, int offset, string label)
    {
        EnsureAvailable(input, offset, 1, label);
        return input[offset];
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> input, ref int offset, string label)
    {
        EnsureAvailable(input, offset, 2, label);
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(input[offset..]);
        offset += 2;
        return value;
    }

    /// <summary>
    /// Compares offset with Length - count rather than offset + count, so a large count cannot
    /// overflow the check.
    /// </summary>
    private static void EnsureAvailable(ReadOnlySpan<byte> input, int offset, int count, string label)
    {
        if (count < 0 || offset < 0 || offset > input.Length - count)
        {
            throw new InvalidDataException($"Legacy SynLZO input ended while reading {label}.");
        }
    }

    private static void EnsureOutput(byte[] output, int offset, int count, string label)
    {
        if (count < 0 || offset < 0 || offset > output.Length - count)
        {
            throw new InvalidDataException($"Legacy SynLZO output overflow while writing {label}.");
        }
    }
}
