/*
 * Checks that ZipExtractor writes nested entries and wraps a non-zip file's InvalidDataException
 * in ArchiveException. It also checks that FileHelper.Execute reports a zero exit, a failing exit
 * and a failed start. Finally, CheckLicense with no server answering must start the installed
 * server file exactly once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Dorvara.Plugins.Authorizer.Tests
{
    /// <summary>
    /// Extracting the downloaded licence server, and starting programs.
    /// </summary>
    public class FileTests
    {
        [Fact]
        public void ExtractWritesTheEntriesAndRefusesWhatIsNoArchive()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string archiveFile = Path.Combine(folder, "server.zip");
            using (ZipArchive archive = ZipFile.Open(archiveFile, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("bin/PluginLicenseCodes.xml").Open()))
            {
                writer.Write("server");
            }

            // A null filter writes every entry, and the bin folder exists because Extract creates
            // each entry's directory.
            new ZipExtractor().Extract(archiveFile, Path.Combine(folder, "out"), null);

            Assert.Equal("server", File.ReadAllText(Path.Combine(folder, "out", "bin", "PluginLicenseCodes.xml")));
            // Overwritten with text, the file no longer reads as a zip, so ZipArchive throws
            // InvalidDataException.
            File.WriteAllText(archiveFile, "no archive");
            ArchiveException exception = Assert.Throws<ArchiveException>(() => new ZipExtractor().Extract(archiveFile, folder, null));
            Assert.IsType<InvalidDataException>(exception.InnerException);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExecuteReportsWhatWentWrong()
        {
            Assert.Null(FileHelper.Execute("/bin/sh", "-c \"exit 0\"", true, true));
            // Standard error holds broken plus a newline, which Execute trims away.
            Assert.Equal("/bin/sh ended with the code 1: broken", FileHelper.Execute("/bin/sh", "-c \"echo broken >&2; exit 1\"", true, true));
            Assert.StartsWith("/no/such/program could not be started: ", FileHelper.Execute("/no/such/program", "TCP", true, true));
        }

        [Fact]
        public void WithNoServerAnsweringTheInstalledServerIsStartedOnce()
        {
            Setup.Reset(Setup.SilentAddress);
            string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvara", "PluginLicenseCodes.xml");
            string calls = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            // The script appends its arguments as one line per start, so a file holding exactly
            // TCP and a newline proves one start with that single argument.
            File.WriteAllText(installed, "#!/bin/sh\necho \"$@\" >> " + calls + "\n");
            // The file has to be executable to be started as a program.
            Process.Start("chmod", "+x \"" + installed + "\"").WaitForExit();
            try
            {
                Assert.False(Authorizer.CheckLicense(false));
            }
            finally
            {
                File.Delete(installed);
            }

            Assert.Equal("TCP\n", File.ReadAllText(calls));
            File.Delete(calls);
        }
    }
}
