/*
 * Keeps the last 500 log lines in memory for display and appends every line to scan_debug.log. A
 * single lock covers both the list and the file, so lines from different threads keep one order.
 */
using System.IO;
using System.Text;

namespace QuabeZo.Services;

/// <summary>Ghi log ra file %LocalAppData%\QuabeZo\scan_debug.log và hiển thị trong UI.</summary>
public static class DebugLogService
{
    private static readonly object LockObj = new();
    private static readonly List<string> Lines = new();

    public static string LogFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeZo", "scan_debug.log");

    public static void Clear()
    {
        lock (LockObj)
        {
            Lines.Clear();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                // Truncates the file; IO errors are swallowed, so the memory log is cleared even
                // if the file is not.
                File.WriteAllText(LogFilePath, "");
            }
            catch { }
        }
    }

    public static void Log(string category, string message, long? elapsedMs = null)
    {
        // Local time of day only, to milliseconds.
        var ts = DateTime.Now.ToString("HH:mm:ss.fff");
        var ms = elapsedMs.HasValue ? $" ({elapsedMs.Value} ms)" : "";
        var line = $"[{ts}] [{category}] {message}{ms}";

        lock (LockObj)
        {
            Lines.Add(line);
            // Only the memory copy is capped, by dropping the oldest line; the file keeps growing
            // until Clear.
            if (Lines.Count > 500)
                Lines.RemoveAt(0);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    public static string GetFullLog()
    {
        // Returns a placeholder message when no line has been logged.
        lock (LockObj)
            return Lines.Count == 0 ? "(Chưa có log nào)" : string.Join(Environment.NewLine, Lines);
    }
}
