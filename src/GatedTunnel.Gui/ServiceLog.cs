using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using GatedTunnel.Core;

namespace GatedTunnel.Gui;

public static class ServiceLog
{
    // The same directory the service writes into: it is the only place the text can
    // be at hand when the service itself is the thing that is broken.
    public static string LogsDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Brand.DataDirName, "logs");

    public static string DefaultPath() => Path.Combine(LogsDir(), "service.log");

    // Keeps only the last N lines in memory: the dialog is there to say what just went wrong.
    public static string Tail(string path, int maxLines)
    {
        if (!File.Exists(path))
        {
            return "(no log yet)";
        }
        try
        {
            // ReadWrite sharing lets this open the file while the service still holds it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            // Memory stays at most maxLines + 1 lines however long the file is. A maxLines of 0
            // drops every line and gives the empty-log text.
            var lines = new Queue<string>(maxLines + 1);
            while (reader.ReadLine() is { } line)
            {
                lines.Enqueue(line);
                if (lines.Count > maxLines)
                {
                    lines.Dequeue();
                }
            }
            return lines.Count == 0 ? "(the log is empty)" : string.Join(Environment.NewLine, lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "(cannot read the log: " + e.Message + ")";
        }
    }

    /// <summary>
    /// Invariant culture keeps the digits and the dash the same on every locale, so the name sorts
    /// by time.
    /// </summary>
    public static string ExportZipName(DateTime now) =>
        Brand.LogExportPrefix + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";

    public static int ExportZip(string logsDir, string destPath)
    {
        // A missing directory still creates a zip at destPath, with no entries, and returns 0.
        var files = Directory.Exists(logsDir) ? Directory.GetFiles(logsDir) : [];
        using var archive = new ZipArchive(
            new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None),
            ZipArchiveMode.Create);
        var n = 0;
        // The file list is taken before anything is written, and entries are named by file name
        // alone, so only the top level of the directory goes in.
        foreach (var file in files)
        {
            try
            {
                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var dst = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open();
                src.CopyTo(dst);
                n++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be read right now is skipped, and the rest still export.
            }
        }
        // The count is of files actually copied, so the caller can tell an empty export from a
        // full one.
        return n;
    }
}
