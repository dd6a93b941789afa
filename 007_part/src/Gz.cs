using System.IO;
using System.IO.Compression;

/// <summary>Unpacks a gzip body (the API gzips large answers).</summary>
public static class Gz
{
    public static byte[] Unpack(byte[] raw)
    {
        using (var input = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}
