/*
 * Turns text that starts with a fixed prefix into bytes or a UTF-8 string. The part after a
 * separator, or else after the prefix, is Base64-decoded and then run through a keyed byte chain
 * in Decrypt. Decrypt seeds two running states from Hash of each half of the key, and each byte it
 * produces depends on the byte before it. DecryptString returns text without the prefix unchanged;
 * failures inside Decrypt come back as null.
 */
using System;
using System.Text;

internal class KeyedStringCipher
{
    private static string DefaultKeyValue = 扸.唘;
    private static string Prefix = 扸.唙;
    private static string Separator = 扸.唚;

    /// <summary>
    /// Returns 123 for null or empty text. Otherwise it walks the text two chars at a time, feeding
    /// pairs alternately into hash1 and hash2. Each pair is packed into one int, with the first
    /// char low and the second shifted by 16, and zero is used past the end. The two states are
    /// combined at the end. Example: for "ab" only hash1 is updated, and the loop breaks because 2
    /// chars remain.
    /// </summary>
    internal static uint Hash(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 123u;

        int pos = 0;
        int hash1 = 352654597;
        int hash2 = hash1;
        for (int remaining = text.Length; remaining > 0; remaining -= 4)
        {
            if (pos + 1 < text.Length)
                hash1 = (hash1 << 5) + hash1 + (hash1 >> 27) ^ (text[pos] | text[pos + 1] << 16);
            else if (pos < text.Length)
                hash1 = (hash1 << 5) + hash1 + (hash1 >> 27) ^ text[pos];
            else
                hash1 = (hash1 << 5) + hash1 + (hash1 >> 27) ^ 0;

            if (remaining <= 2)
                break;

            pos += 2;
            if (pos + 1 < text.Length)
                hash2 = (hash2 << 5) + hash2 + (hash2 >> 27) ^ (text[pos] | text[pos + 1] << 16);
            else if (pos < text.Length)
                hash2 = (hash2 << 5) + hash2 + (hash2 >> 27) ^ text[pos];
            else
                hash2 = (hash2 << 5) + hash2 + (hash2 >> 27) ^ 0;
            pos += 2;
        }
        return (uint)(hash1 + hash2 * 1566083941);
    }

    internal static byte[] Decrypt(byte[] data, string key)
    {
        try
        {
            if (data == null || data.Length <= 1)
                return null;

            // A null or short key has a fixed suffix appended before it is split. A null key
            // becomes the suffix alone.
            if (key == null || key.Length < 4)
                key += 扸.唗;

            // The key is split at Length / 2; a 5-char key gives halves of 2 and 3 chars.
            uint first = 1162040133u + Hash(key.Substring(0, key.Length / 2));
            uint second = 2506450243u + Hash(key.Substring(key.Length / 2));
            // data[0] is never output; it only seeds previous, so the output is one byte shorter
            // than the input.
            byte[] output = new byte[data.Length - 1];
            byte previous = data[0];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = data[i + 1];
                // Both states advance using the previous decoded byte, so a wrong byte changes
                // every byte after it. The uint multiply wraps before the modulus is applied.
                first = (first * 4343255u + previous + 5235457u) % 4294967294u;
                second = (second * 5354354u + previous + 22646641u) % 4294967294u;
                // Decoding first subtracts the low byte of second, then XORs with the low byte of
                // first.
                output[i] = (byte)(output[i] - (byte)second);
                output[i] = (byte)(output[i] ^ first);
                previous = output[i];
            }
            return output;
        }
        catch
        {
            return null;
        }
    }

    internal static string DefaultKey()
    {
        return DefaultKeyValue;
    }

    internal static bool HasPrefix(string text)
    {
        // Text equal to the prefix alone is rejected; at least one char must follow it.
        if (text == null || text.Length <= Prefix.Length)
            return false;
        return text.StartsWith(Prefix);
    }

    internal static byte[] DecryptToBytes(string text, string key)
    {
        if (!HasPrefix(text))
            return null;

        if (string.IsNullOrEmpty(key))
            key = DefaultKey();

        // With a separator present, everything up to and including it is dropped, key id included;
        // otherwise only the prefix is stripped. Invalid Base64 throws from this call, because
        // only Decrypt catches.
        int index = text.IndexOf(Separator);
        if (index >= 0)
            text = text.Substring(index + Separator.Length);
        else if (text.StartsWith(Prefix))
            text = text.Substring(Prefix.Length);

        return Decrypt(Convert.FromBase64String(text), key);
    }

    /// <summary>
    /// Returns the text before the separator with the prefix removed. It returns null when there is
    /// no separator or the separator is at index 0.
    /// </summary>
    internal static string GetKeyId(string text)
    {
        string id = null;
        int index = text.IndexOf(Separator);
        if (index > 0)
        {
            id = text.Substring(0, index);
            if (id.StartsWith(Prefix))
                id = id.Substring(Prefix.Length);
        }
        return id;
    }

    /// <summary>
    /// Text without the prefix is returned as it is; null means decoding failed.
    /// </summary>
    internal static string DecryptString(string text, string key)
    {
        if (!HasPrefix(text))
            return text;

        byte[] bytes = DecryptToBytes(text, key);
        if (bytes == null)
            return null;
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }
}
