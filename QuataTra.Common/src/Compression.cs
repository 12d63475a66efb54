using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SevenZip;

namespace QuataTra.Common {
    /// <summary>
    /// Wraps SevenZipSharp. Each call points it at the native library first, and the handlers below
    /// log progress.
    /// </summary>
    public class Compression {
        #region Properties

        /// <summary>
        /// Holds the destination of the latest call on this instance, so the progress handlers can
        /// name the archive.
        /// </summary>
        private string DestinationFile { get; set; }

        #endregion

        #region Public Methods

        public bool CompressFileWithPassword(string password, string sourceFile, string destinationFile) {
            return CompressFilesWithPassword(password, new[] {sourceFile}, destinationFile);
        }

        public bool CompressFilesWithPassword(string password, string[] sourceFiles, string destinationFile) {
            try {
                this.DestinationFile = destinationFile;
                // The native library is looked up next to this assembly, or in the working
                // directory when that location has no directory.
                SevenZipBase.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory, "7z64.dll"));
                SevenZipCompressor compressor = new SevenZipCompressor();
                compressor.Compressing += this.compressor_Compressing;
                compressor.FileCompressionStarted += this.compressor_FileCompressionStarted;
                compressor.CompressionFinished += this.compressor_CompressionFinished;

                // A null, empty or whitespace password writes an unencrypted archive in the
                // compressor's default format. Otherwise it writes a Zip with AES-256 and
                // encrypted headers.
                if(string.IsNullOrWhiteSpace(password)) {
                    compressor.CompressFiles(destinationFile, sourceFiles);
                } else {
                    compressor.ArchiveFormat = OutArchiveFormat.Zip;
                    compressor.ZipEncryptionMethod = ZipEncryptionMethod.Aes256;
                    compressor.EncryptHeaders = true;
                    compressor.CompressFilesEncrypted(destinationFile, password, sourceFiles);
                }
                // Only the first source file is named in the log, even when several are
                // compressed.
                Logger.Current.InfoFormat("Successfully compressed file {0} to {1}", sourceFiles[0], destinationFile);
                return true;
            } catch(Exception ex) {
                Logger.Current.ErrorFormat("Failed to compress file {0}. Error: {1}", sourceFiles[0], ex);
                return false;
            }
        }

        public bool CompressFiles(FileInfo[] sourceFiles, string destinationFile) {
            return CompressFiles(sourceFiles.Select(f => f.FullName).ToArray(), destinationFile);
        }

        /// <summary>
        /// Always writes an unencrypted Zip. It returns false instead of throwing, and the
        /// exception goes to the log.
        /// </summary>
        public bool CompressFiles(string[] sourceFiles, string destinationFile) {
            try {
                this.DestinationFile = destinationFile;
                SevenZipBase.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory, "7z64.dll"));

                SevenZipCompressor compressor = new SevenZipCompressor();
                compressor.Compressing += this.compressor_Compressing;
                compressor.FileCompressionStarted += this.compressor_FileCompressionStarted;
                compressor.CompressionFinished += this.compressor_CompressionFinished;
                compressor.ArchiveFormat = OutArchiveFormat.Zip;
                compressor.CompressFiles(destinationFile, sourceFiles);
                Logger.Current.InfoFormat("Successfully compressed file {0} to {1}", sourceFiles[0], destinationFile);
                return true;
            } catch(Exception e) {
                Logger.Current.ErrorFormat("Failed to compress file {0}. Error: {1}", sourceFiles[0], e);
                return false;
            }
        }

        /// <summary>
        /// Extracts everything into targetFolder. Any failure gives false and is logged.
        /// </summary>
        public bool ExtractArchive(string sourceFile, string targetFolder) {
            try {
                SevenZipBase.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory, "7z64.dll"));
                using(SevenZipExtractor extractor = new SevenZipExtractor(sourceFile)) {
                    extractor.ExtractArchive(targetFolder);
                }
            } catch(Exception ex) {
                Logger.Current.ErrorFormat("Failed to extract archive {0}. Error: {1}", sourceFile, ex);
                return false;
            }
            return true;
        }

        #endregion

        #region utils

        private void compressor_CompressionFinished(object sender, EventArgs e) {
            Logger.Current.InfoFormat("Finished compressing file {0}", this.DestinationFile);
        }

        private void compressor_FileCompressionStarted(object sender, FileNameEventArgs e) {
            Logger.Current.InfoFormat("Starting the compression file {0} {1}%", e.FileName, e.PercentDone);
        }

        /// <summary>
        /// Fires repeatedly while compressing, so it logs many lines per archive.
        /// </summary>
        private void compressor_Compressing(object sender, ProgressEventArgs e) {
            Logger.Current.InfoFormat("Compressing file {0} {1}%...", this.DestinationFile, e.PercentDone);
        }

        #endregion
    }
}
