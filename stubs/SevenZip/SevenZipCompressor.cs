// Stand-in for SevenZipSharp's SevenZipCompressor: writes a zip archive with SharpZipLib (ZipCrypto or
// AES-256, as ZipEncryptionMethod says, when a password is given). As in SevenZipSharp, each file is stored under its path relative to the
// folder that all the files share, so sub-folders are kept.
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace SevenZip
{
    public class SevenZipCompressor : SevenZipBase
    {
        public event EventHandler<ProgressEventArgs> Compressing;

        public event EventHandler<FileNameEventArgs> FileCompressionStarted;

        public event EventHandler<EventArgs> CompressionFinished;

        /// <summary>7z cannot be written here: every format is written as zip.</summary>
        public OutArchiveFormat ArchiveFormat { get; set; }

        public ZipEncryptionMethod ZipEncryptionMethod { get; set; }

        /// <summary>A zip archive has no encrypted headers: only the entries' data is encrypted.</summary>
        public bool EncryptHeaders { get; set; }

        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            Compress(archiveName, null, fileFullNames);
        }

        public void CompressFilesEncrypted(string archiveName, string password, params string[] fileFullNames)
        {
            Compress(archiveName, password, fileFullNames);
        }

        private void Compress(string archiveName, string password, string[] fileFullNames)
        {
            var files = fileFullNames.Select(LocalPath).ToArray();
            var missing = files.FirstOrDefault(f => !File.Exists(f));
            if (missing != null)
                throw new FileNotFoundException("The file to compress does not exist.", missing);
            var root = CommonRoot(files);
            using (var zip = new ZipOutputStream(File.Create(LocalPath(archiveName))))
            {
                if (!string.IsNullOrEmpty(password))
                    zip.Password = password;
                for (int i = 0; i < files.Length; i++)
                {
                    var name = files[i].Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                    FileCompressionStarted?.Invoke(this, new FileNameEventArgs(name, (byte)(i * 100 / files.Length)));
                    var info = new FileInfo(files[i]);
                    var entry = new ZipEntry(name) { DateTime = info.LastWriteTime, Size = info.Length };
                    if (!string.IsNullOrEmpty(password) && ZipEncryptionMethod == ZipEncryptionMethod.Aes256)
                        entry.AESKeySize = 256;
                    zip.PutNextEntry(entry);
                    using (var input = info.OpenRead())
                        input.CopyTo(zip);
                    zip.CloseEntry();
                    Compressing?.Invoke(this, new ProgressEventArgs((byte)((i + 1) * 100 / files.Length)));
                }
            }
            CompressionFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The folder all the files lie under, with a trailing separator.</summary>
        private static string CommonRoot(string[] files)
        {
            var root = Path.GetDirectoryName(files[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            while (!files.All(f => f.StartsWith(root, StringComparison.Ordinal)))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return root;
        }
    }
}
