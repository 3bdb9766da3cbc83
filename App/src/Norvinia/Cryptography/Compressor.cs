using System.IO;
using System.IO.Compression;

namespace Norvinia.Cryptography
{
    /// <summary>
    /// Compression of the Protector file format (zlib stream).
    /// </summary>
    public static class Compressor
    {
        public static byte[] Compress(byte[] data)
        {
            using MemoryStream outs = new MemoryStream();
            using (ZLibStream z = new ZLibStream(outs, CompressionLevel.Optimal, true))
            {
                z.Write(data, 0, data.Length);
            }
            return outs.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            using MemoryStream ins = new MemoryStream(data);
            return Decompress(ins).ToArray();
        }

        /// <summary>Decompresses the stream from its current position; the result is positioned at 0.</summary>
        public static MemoryStream Decompress(MemoryStream data)
        {
            MemoryStream outs = new MemoryStream();
            using (ZLibStream z = new ZLibStream(data, CompressionMode.Decompress, true))
            {
                z.CopyTo(outs);
            }
            outs.Position = 0;
            return outs;
        }
    }
}
