using System;
using System.IO;
using System.IO.Compression;

namespace MelsaNex.IslandTools;

/// <summary>Raw deflate both ways, and the island codes built on it.</summary>
internal static class IslandCodec
{
    /// <summary>Raw deflate inflate (the form the code part of an island is in).</summary>
    public static byte[] Inflate(byte[] data)
    {
        using var m = new MemoryStream(data);
        // DeflateStream reads raw deflate, with no zlib or gzip header.
        using var d = new DeflateStream(m, CompressionMode.Decompress);
        using var o = new MemoryStream();
        d.CopyTo(o);
        return o.ToArray();
    }

    /// <summary>Raw deflate of one buffer.</summary>
    public static byte[] Deflate(byte[] data)
    {
        using var o = new MemoryStream();
        // leaveOpen keeps o usable. Disposing d flushes the final block before ToArray.
        using (var d = new DeflateStream(o, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
        return o.ToArray();
    }

    public static IslandData FromCodeBytes(byte[] deflated) => IslandData.Parse(Inflate(deflated));

    public static byte[] ToCodeBytes(IslandData d) => Deflate(d.Encode());
}
