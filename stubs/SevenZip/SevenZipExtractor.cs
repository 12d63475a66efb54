// Stand-in for SevenZipSharp's SevenZipExtractor: extracts a zip archive with SharpZipLib, keeping
// the folders inside it. An encrypted archive cannot be opened here without its password. The archive
// is open only while ExtractArchive runs, so Dispose has nothing to release.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SevenZip
{
    public class SevenZipExtractor : SevenZipBase, System.IDisposable
    {
        private readonly string archiveFullName;

        public SevenZipExtractor(string archiveFullName)
        {
            this.archiveFullName = LocalPath(archiveFullName);
        }

        public void ExtractArchive(string directory)
        {
            directory = LocalPath(directory);
            using (var zip = new ZipFile(archiveFullName))
            {
                foreach (ZipEntry entry in zip)
                {
                    var target = Path.Combine(directory, entry.Name.Replace('/', Path.DirectorySeparatorChar));
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var input = zip.GetInputStream(entry))
                    using (var output = File.Create(target))
                        input.CopyTo(output);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
