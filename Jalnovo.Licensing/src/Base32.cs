/*
 * Converts bytes to and from unpadded Base32 text by streaming bits through an int buffer.
 * Encoding emits five bits per character and decoding eight bits per byte, each taking the topmost
 * bits still held. Decode drops trailing bits that do not fill a byte, so the encoder's zero
 * padding vanishes on the round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jalnovo.Licensing;

/// <summary>
/// RFC 4648, PADDING IS NOT APPLIED.
/// </summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        var output = new StringBuilder((data.Length * 8 + 4) / 5); // computing Math.Ceiling(data.Length * 8 / 5.0)
        var buffer = 0;
        var bitsInBuffer = 0;

        foreach (var b in data)
        {
            // Shifting can push old bits past the top of the int, but only the lowest few bits are
            // ever read again, so the loss does not matter.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                output.Append(Alphabet[(buffer >> (bitsInBuffer - 5)) & 31]);
                bitsInBuffer -= 5;
            }
        }

        if (bitsInBuffer > 0) // leftover bits, padded with zeros to five
            output.Append(Alphabet[(buffer << (5 - bitsInBuffer)) & 31]);

        return output.ToString();
    }

    /// <returns> NULL if there are any characters outside the alphabet</returns>
    public static byte[]? Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        var buffer = 0;
        var bitsInBuffer = 0;

        foreach (var ch in text)
        {
            var name = Alphabet.IndexOf(ch);
            if (name < 0)
                return null;

            buffer = (buffer << 5) | name;
            bitsInBuffer += 5;
            if (bitsInBuffer >= 8)
            {
                // Decoding "74": 31 then 28 give buffer 1020 holding ten bits; 1020 >> 2 is 255,
                // and the last two bits are dropped.
                bytes.Add((byte)((buffer >> (bitsInBuffer - 8)) & 255));
                bitsInBuffer -= 8;
            }
        }

        return [.. bytes];
    }
}
