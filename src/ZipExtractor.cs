using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

/// <summary>
/// Extracts the entries of a zip archive.
/// </summary>
internal class ZipExtractor
{
    /// <summary>
    /// Writes the entries of a zip archive under a folder, creating folders and overwriting files.
    /// </summary>
    /// <param name="archiveFileName">The zip archive's file.</param>
    /// <param name="targetFolder">The folder that the entries are written under.</param>
    /// <param name="fileFilter">A regular expression that the names of the entries to write match; null for every entry.</param>
    public void Extract(string archiveFileName, string targetFolder, string fileFilter)
    {
        try
        {
            using (FileStream stream = File.OpenRead(archiveFileName))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (fileFilter != null && !Regex.IsMatch(entry.FullName, fileFilter))
                    {
                        continue;
                    }

                    string path = Path.Combine(targetFolder, entry.FullName);
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream source = entry.Open())
                    using (FileStream target = File.Create(path))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
        catch (InvalidDataException exception)
        {
            throw new ArchiveException(string.Format("{0} can't be read as a zip archive: {1}", archiveFileName, exception.Message), exception);
        }
    }
}

/// <summary>
/// Raised when an archive can't be read.
/// </summary>
internal class ArchiveException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveException"/> class.
    /// </summary>
    /// <param name="message">What went wrong.</param>
    /// <param name="innerException">The exception that caused it.</param>
    public ArchiveException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
