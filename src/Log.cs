namespace DalbeNix.Setup;

/// <summary>The setup window's own log, kept in the temp folder so support can ask for it.</summary>
public static class Log
{
    public static readonly string Path =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DalbeNix-Setup", "setup-ui.log");

    static readonly object Gate = new();

    /// <summary>Appends one time-stamped line. Never throws: a log failure must not stop setup.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
