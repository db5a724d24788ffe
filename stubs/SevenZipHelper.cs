// Stand-in for the 7-Zip LZMA SDK's SevenZipHelper, which no package registry here serves.
// It reads the LZMA-alone layout (5 property bytes, the unpacked size as 8 little-endian bytes
// where -1 means unknown, then the compressed stream) and hands the decoding to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Decompress(byte[] inputBytes)
        {
            byte[] properties = new byte[5];
            Buffer.BlockCopy(inputBytes, 0, properties, 0, 5);
            long outSize = BitConverter.ToInt64(inputBytes, 5);

            using (MemoryStream input = new MemoryStream(inputBytes, 13, inputBytes.Length - 13))
            using (LzmaStream decoder = new LzmaStream(properties, input, input.Length, outSize))
            using (MemoryStream output = new MemoryStream())
            {
                decoder.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
