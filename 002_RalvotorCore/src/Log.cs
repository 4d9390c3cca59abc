namespace Ralvotor.Core;

/// <summary>
/// The app's log file: one timestamped line at a time, from any thread. Writing never throws,
/// because it is called from catch blocks; before <see cref="Open"/> nothing is written.
/// </summary>
public static class Log
{
    private static readonly Lock Gate = new();
    private static StreamWriter? writer;

    /// <summary>Appends to this file from now on, creating its folder.</summary>
    public static void Open(string path)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                writer?.Dispose();
                writer = new StreamWriter(stream) { AutoFlush = true };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                System.Diagnostics.Debug.WriteLine($"log: {path} could not be opened: {error.Message}");
            }
        }
    }

    public static void Write(string line)
    {
        lock (Gate)
        {
            try { writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}"); }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
        }
    }
}
