using System;
using System.IO;
using Caldenia.NewUpdater.Core.Scripts;
using SevenZip.Compression.LZMA;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Fetches a file's archived (.lzma) object and unpacks it. False, with nothing left
    /// behind, when the mirror has no such object or a check fails: the caller then
    /// downloads the plain file.
    /// </summary>
    public sealed class ArchivedDownload
    {
        public const string Extension = ".lzma";

        private readonly IFileTransport transport;

        public ArchivedDownload(IFileTransport transport)
        {
            this.transport = transport;
        }

        public bool TryFetch(UpdateMirror mirror, ManifestFile file, ArchivedFile archive, string target, Action<long> progress)
        {
            // Ends in .part so that staging never installs it.
            string packed = target + Extension + ".part";
            try
            {
                transport.Download(mirror, mirror.FileUrl(file.Path + Extension, archive.Identity), packed, progress);
            }
            catch (Exception error) when (ScriptFetcher.IsNotFound(error))
            {
                (error as System.Net.WebException)?.Response?.Close();
                if (File.Exists(packed))
                {
                    File.Delete(packed);
                }
                return false;
            }

            if (FileIdentity.OfFile(packed) != archive.Identity)
            {
                File.Delete(packed);
                return false;
            }

            string unpacked = target + ".part";
            try
            {
                Decode(packed, unpacked);
            }
            finally
            {
                File.Delete(packed);
            }
            return UpdateFetcher.MoveIfValid(unpacked, target, file.Identity);
        }

        /// <summary>LZMA-alone: 5 property bytes, the unpacked size (little-endian), then the data.</summary>
        private static void Decode(string packed, string unpacked)
        {
            using (var input = new FileStream(packed, FileMode.Open, FileAccess.Read))
            using (var output = new FileStream(unpacked, FileMode.Create, FileAccess.Write))
            {
                var reader = new BinaryReader(input);
                var decoder = new Decoder();
                decoder.SetDecoderProperties(reader.ReadBytes(5));
                long outSize = reader.ReadInt64();
                decoder.Code(input, output, input.Length - input.Position, outSize, null);
            }
        }
    }
}
