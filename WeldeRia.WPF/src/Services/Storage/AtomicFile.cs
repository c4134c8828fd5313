using System.Text;
using Serilog;

namespace WeldeRia.WPF.Services.Storage;

/// <summary>Replacing a text file so the old one is what stays on disk when anything in the way goes wrong.</summary>
internal static class AtomicFile
{
    /// <summary>
    /// Writes the text to a temporary file in the same folder, makes it reach the disk and then moves it over
    /// the destination, so an exception out of the write leaves the destination as it was and an exit between
    /// the steps leaves it whole too. The temporary file is removed when the move never happens.
    /// </summary>
    public static void WriteAllText(string destinationPath, string contents)
    {
        var directory = Path.GetDirectoryName(destinationPath)
            ?? throw new ArgumentException("The destination must have a parent directory.", nameof(destinationPath));
        // The name is unique and sits in the same folder, so the move stays on one volume and two
        // writers never share a temporary file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails if the name somehow exists, rather than writing into another file.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                       bufferSize: 1024, leaveOpen: true))
            {
                writer.Write(contents);
                writer.Flush();
                // The data has to reach the disk before the move, or a power cut could leave the
                // new name pointing at an empty file.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing; it only removes something when the write or move threw.
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log.Warning(exception, "Could not remove the temporary file {Path}", temporaryPath);
            }
        }
    }
}
