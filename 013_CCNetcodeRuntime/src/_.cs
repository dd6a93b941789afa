/*
 * Turns encoded strings back into text. Shift subtracts a position-dependent amount from each
 * char, and GetCached memoizes Shift results by integer id. DecodeBase64 and DecodeLineBreaks both
 * finish in Unchain, a byte chain with fixed seeds that reverses the chain EncodeBase64 applies.
 * DecodeLineBreaks reads one bit per char, set when the char is CR or LF. NextSeed resets the
 * shared field 哑 to a constant on each call, so every use yields the same value.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal partial class 扸
{
    /// <summary>
    /// Assigns a fixed constant and returns it, so every offset and seed built from this call is
    /// fixed.
    /// </summary>
    internal static uint NextSeed()
    {
        哑 = 3532141954u;
        return 哑;
    }

    /// <summary>
    /// The cache is keyed by id alone, so a later call with the same id returns the first result
    /// even if the text differs. The dictionary is created on first use.
    /// </summary>
    internal static string GetCached(string text, int id)
    {
        if (哒 == null)
            哒 = new Dictionary<int, string>();

        string cached;
        if (哒.TryGetValue(id, out cached))
            return cached;

        string decoded = Shift(text);
        哒[id] = decoded;
        return decoded;
    }

    internal static string Shift(string text)
    {
        if (text == null)
            return text;

        // The offset is the fixed seed modulo 5000. Each char is then lowered by 5725 + offset +
        // its index, wrapping within 16 bits, so chars 0 and 2 differ in shift by 2.
        int offset = (int)(NextSeed() % 5000u);
        char[] chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = (char)(chars[i] - (ushort)(5725 + offset + i));
        }
        return new string(chars);
    }

    internal static string DecodeBase64(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
                return text;

            byte[] input = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(Unchain(input));
        }
        catch
        {
            return null;
        }
    }

    internal static string EncodeBase64(string text)
    {
        if (text == null || text.Length == 0)
            return null;

        try
        {
            uint first = 591983395u;
            uint second = 1916441025u;
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] output = new byte[plain.Length + 1];
            // The first byte comes from 哓.Next() modulo 256 and is stored as is; it only seeds
            // previous.
            output[0] = (byte)(哓.Next() % 256);
            byte previous = output[0];
            for (int i = 1; i < output.Length; i++)
            {
                output[i] = plain[i - 1];
                first = (first * 4343255u + previous + 5235457u) % 4294967294u;
                // previous takes the plain byte before it is masked, matching Unchain, which
                // chains on decoded bytes.
                second = (second * 5354354u + previous + NextSeed()) % 4294967294u;
                previous = output[i];
                output[i] = (byte)(output[i] ^ first);
                output[i] = (byte)(output[i] + (byte)second);
            }
            return Convert.ToBase64String(output);
        }
        catch
        {
            return null;
        }
    }

    internal static string DecodeLineBreaks(string text)
    {
        try
        {
            // Eight chars make one byte, with the lowest bit first. A remainder of fewer than 8
            // chars is dropped unless it holds a CR or LF; that writes past the array, and the
            // catch then returns null.
            byte[] input = new byte[text.Length / 8];
            int bit = 0;
            int index = 0;
            foreach (char c in text)
            {
                if (c == '\r' || c == '\n')
                    input[index] = (byte)(input[index] | 1 << bit);

                bit++;
                if (bit >= 8)
                {
                    bit = 0;
                    index++;
                }
            }
            return Encoding.UTF8.GetString(Unchain(input));
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Unchain(byte[] input)
    {
        uint first = 591983395u;
        uint second = 1916441025u;
        // The first input byte only seeds the chain. An empty input makes the allocation throw,
        // which both callers catch and turn into null.
        byte[] output = new byte[input.Length - 1];
        byte previous = input[0];
        for (int i = 0; i < output.Length; i++)
        {
            output[i] = input[i + 1];
            first = (first * 4343255u + previous + 5235457u) % 4294967294u;
            second = (second * 5354354u + previous + NextSeed()) % 4294967294u;
            output[i] = (byte)(output[i] - (byte)second);
            output[i] = (byte)(output[i] ^ first);
            previous = output[i];
        }
        return output;
    }
}
