// Stand-in for CLZF2 (a C# port of the LZF compressor): LZF format, written from its format description.
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// LZF: a control byte below 32 starts a run of (ctrl + 1) literal bytes. Otherwise the top 3 bits
/// are the length (7 means an extra length byte follows) and the low 5 bits plus the next byte are
/// the offset: copy length + 2 bytes starting offset + 1 bytes back in the output.
/// </summary>
public static class CLZF2
{
    const int HashLog = 14;
    const int MaxLiteral = 32;
    const int MaxOffset = 1 << 13;
    const int MaxRef = 7 + 255 + 2;

    public static byte[] Compress(byte[] input)
    {
        MemoryStream output = new MemoryStream(input.Length + input.Length / MaxLiteral + 1);
        int[] table = new int[1 << HashLog];
        for (int t = 0; t < table.Length; t++)
            table[t] = -1;

        int literalStart = 0;
        int ip = 0;
        while (ip + 2 < input.Length)
        {
            uint triple = (uint)((input[ip] << 16) | (input[ip + 1] << 8) | input[ip + 2]);
            int hash = (int)((triple * 2654435761u) >> (32 - HashLog));
            int reference = table[hash];
            table[hash] = ip;
            int distance = ip - reference;
            if (reference >= 0 && distance <= MaxOffset
                && input[reference] == input[ip] && input[reference + 1] == input[ip + 1] && input[reference + 2] == input[ip + 2])
            {
                int maxLen = Math.Min(MaxRef, input.Length - ip);
                int len = 3;
                while (len < maxLen && input[reference + len] == input[ip + len])
                    len++;

                WriteLiterals(output, input, literalStart, ip);
                int code = len - 2;
                int off = distance - 1;
                if (code < 7)
                {
                    output.WriteByte((byte)((code << 5) | (off >> 8)));
                }
                else
                {
                    output.WriteByte((byte)((7 << 5) | (off >> 8)));
                    output.WriteByte((byte)(code - 7));
                }
                output.WriteByte((byte)off);
                ip += len;
                literalStart = ip;
            }
            else
            {
                ip++;
            }
        }
        WriteLiterals(output, input, literalStart, input.Length);
        return output.ToArray();
    }

    static void WriteLiterals(MemoryStream output, byte[] input, int start, int end)
    {
        while (start < end)
        {
            int count = Math.Min(MaxLiteral, end - start);
            output.WriteByte((byte)(count - 1));
            output.Write(input, start, count);
            start += count;
        }
    }

    /// <summary>Throws on input that is not valid LZF.</summary>
    public static byte[] Decompress(byte[] input)
    {
        List<byte> output = new List<byte>(input.Length * 2);
        int ip = 0;
        while (ip < input.Length)
        {
            int ctrl = input[ip++];
            if (ctrl < 32)
            {
                int count = ctrl + 1;
                if (ip + count > input.Length)
                    throw new InvalidDataException("LZF literal run past the end of the input");
                output.AddRange(new ArraySegment<byte>(input, ip, count));
                ip += count;
                continue;
            }

            int len = ctrl >> 5;
            if (len == 7)
            {
                if (ip >= input.Length)
                    throw new InvalidDataException("LZF length byte missing");
                len += input[ip++];
            }
            if (ip >= input.Length)
                throw new InvalidDataException("LZF offset byte missing");
            int from = output.Count - ((((ctrl & 0x1f) << 8) | input[ip++]) + 1);
            if (from < 0)
                throw new InvalidDataException("LZF back-reference before the start of the output");
            // Byte by byte, so a reference may overlap the bytes it is producing.
            for (int i = 0; i < len + 2; i++)
                output.Add(output[from + i]);
        }
        return output.ToArray();
    }
}
