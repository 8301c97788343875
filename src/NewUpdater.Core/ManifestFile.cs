/*
 * Holds one manifest entry as read-only values: relative path, the identity a download must match,
 * and size in kilobytes.
 */
namespace Caldenia.NewUpdater.Core
{
    public sealed class ManifestFile
    {
        public ManifestFile(string path, string identity, int sizeKb)
        {
            Path = path;
            Identity = identity;
            SizeKb = sizeKb;
        }

        public string Path { get; }
        public string Identity { get; }
        public int SizeKb { get; }
    }
}
