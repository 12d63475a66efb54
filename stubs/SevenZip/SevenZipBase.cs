// Stand-in for SevenZipSharp (not served by NuGet): SevenZipBase, the archive format and encryption
// enums and the event arguments that SevenZipCompressor raises. The work is handed on to SharpZipLib,
// so no native 7-Zip library is loaded and archives are always zip files.
using System;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        /// <summary>No native library is loaded here, so its path is not needed.</summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }

        // The code builds paths with Windows separators.
        internal static string LocalPath(string path)
        {
            return System.IO.Path.GetFullPath(path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
        }
    }

    public enum OutArchiveFormat
    {
        Zip
    }

    public enum ZipEncryptionMethod
    {
        ZipCrypto,
        Aes256
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(byte percentDone)
        {
            PercentDone = percentDone;
        }

        public byte PercentDone { get; }
    }

    public class FileNameEventArgs : EventArgs
    {
        public FileNameEventArgs(string fileName, byte percentDone)
        {
            FileName = fileName;
            PercentDone = percentDone;
        }

        public string FileName { get; }

        public byte PercentDone { get; }
    }
}
