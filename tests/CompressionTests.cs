/*
 * Round-trips files through Compression, which is built on SharpZipLib. Each test gets a fresh
 * temp folder holding one file at its top and one in an Updater subfolder, and Dispose deletes
 * that folder. The tests check that folder layout survives CompressFiles and ExtractArchive, that
 * a password archive opens only when the password is given, and that a missing source file gives
 * false.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using QuataTra.Common;
using Xunit;

namespace QuataTra.Tests
{
    public class CompressionTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, since xUnit creates an instance
        /// per test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N"));
        private readonly string first, second;

        public CompressionTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", "Updater"));
            first = Path.Combine(dir, "src", "pelrevio.exe");
            second = Path.Combine(dir, "src", "Updater", "GarbeVioUpdater.exe");
            File.WriteAllText(first, "agent");
            File.WriteAllText(second, "updater");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CompressFilesAndExtractArchiveRoundTripKeepingFolders()
        {
            var zip = Path.Combine(dir, "out.zip");
            var compression = new Compression();

            Assert.True(compression.CompressFiles(new[] { first, second }, zip));
            Assert.True(compression.ExtractArchive(zip, Path.Combine(dir, "x")));

            Assert.Equal("agent", File.ReadAllText(Path.Combine(dir, "x", "pelrevio.exe")));
            // Entries keep their paths relative to the src folder, so the updater comes back
            // inside Updater.
            Assert.Equal("updater", File.ReadAllText(Path.Combine(dir, "x", "Updater", "GarbeVioUpdater.exe")));
        }

        [Fact]
        public void CompressFilesWithPasswordOpensOnlyWithThePassword()
        {
            var zip = Path.Combine(dir, "secret.zip");
            var compression = new Compression();

            Assert.True(compression.CompressFileWithPassword("S3cret!", first, zip));

            // ExtractArchive is given no password, so it cannot open the protected archive and
            // returns false.
            Assert.False(compression.ExtractArchive(zip, Path.Combine(dir, "x")));
            using (var archive = new ZipFile(zip) { Password = "S3cret!" })
            {
                // 256 here shows the entry was encrypted with AES using a 256-bit key.
                Assert.Equal(256, archive.GetEntry("pelrevio.exe").AESKeySize);
                using (var reader = new StreamReader(archive.GetInputStream(archive.GetEntry("pelrevio.exe"))))
                    Assert.Equal("agent", reader.ReadToEnd());
            }
        }

        [Fact]
        public void MissingSourceFileGivesFalse()
        {
            Assert.False(new Compression().CompressFiles(new[] { first, Path.Combine(dir, "missing.txt") }, Path.Combine(dir, "out.zip")));
        }
    }
}
