// Stand-in for the LZMA SDK's SevenZip decoder, which no package registry serves.
// It holds only what the updater calls and hands the decoding on to SharpCompress.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    /// <summary>Named by ISetCoderProperties; the updater sets no coder property.</summary>
    public enum CoderPropID
    {
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Decoder : ISetDecoderProperties
    {
        private byte[] properties;

        public void SetDecoderProperties(byte[] properties)
        {
            this.properties = properties;
        }

        /// <summary>Decodes inSize packed bytes into outSize bytes (-1: up to the end marker).</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            long start = inStream.Position;
            var lzma = new LzmaStream(properties, inStream, inSize, outSize);
            var buffer = new byte[64 * 1024];
            long written = 0;
            int read;
            while ((read = lzma.Read(buffer, 0, buffer.Length)) > 0)
            {
                outStream.Write(buffer, 0, read);
                written += read;
                if (progress != null)
                {
                    progress.SetProgress(inStream.Position - start, written);
                }
            }
        }
    }
}
