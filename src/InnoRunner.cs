using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace DalbeNix.Setup;

/// <summary>
/// Runs the embedded Inno Setup engine using this very app as its progress UI.
///
/// • The engine runs /VERYSILENT with our values passed on its command line, and
///   writes progress to a shared status file.
/// • While the engine runs, a background thread tails BOTH the outer log (copy phase) and the
///   engine's own log into the UI, and forwards status updates.
/// </summary>
public sealed class InnoRunner
{
    public event Action<JsonObject>? Status;
    public event Action<List<string>>? Log;
    public event Action<JsonObject>? Finished;

    readonly string _work;
    readonly string _statusFile;
    readonly string _logFile;
    Process? _proc;
    bool _testMode;

    public bool Running { get; private set; }

    public string WorkDir => _work;

    public InnoRunner()
    {
        _work = Payload.NewWorkDir();
        _statusFile = Path.Combine(_work, "status.json");
        _logFile = Path.Combine(_work, "setup.log");
    }

    /// <summary>Quoted-and-terminated path for an Inno command line.</summary>
    static string Q(string s) => "\"" + s.Trim().TrimEnd('\\') + "\"";

    bool _fresh;
    string _installDir = "";

    /// <summary>Extracts the engine installer and starts it silently, then tails its
    /// status and logs on a background task.</summary>
    public void Start(string installDir, string modelsDir, IEnumerable<string> components, Options opts,
        string samLicence = "")
    {
        if (Running) throw new InvalidOperationException("Setup is already running.");
        installDir = Path.GetFullPath(installDir.Trim());
        _installDir = installDir;
        _testMode = opts.TestMode;
        // Decided before the engine runs. A missing or empty folder counts as fresh, and only a
        // fresh folder is removed after a cancel.
        _fresh = !Directory.Exists(installDir) || !Directory.EnumerateFileSystemEntries(installDir).Any();
        modelsDir = Path.GetFullPath(modelsDir.Trim());
        var enginePath = Payload.ExtractInno(_work);

        // Stale flags from a previous run must not pre-cancel this one.
        foreach (var f in new[] { _statusFile, Flag("cancel.flag"), Flag("skip-ae.flag") })
        {
            // A missing file is fine. Errors are ignored.
            try { File.Delete(f); } catch { }
        }

        var args = new StringBuilder("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /NOCLOSEAPPLICATIONS");
        args.Append(" /DIR=").Append(Q(installDir));
        args.Append(" /COMPONENTS=").Append(Q(string.Join(",", components)));
        args.Append(" /MODELSDIR=").Append(Q(modelsDir));
        if (samLicence != "") args.Append(" /ACCEPTSAMLICENCE=").Append(samLicence);
        args.Append(" /STATUSFILE=").Append(Q(_statusFile));
        args.Append(" /LOG=").Append(Q(_logFile));
        if (opts.TestMode)
        {
            args.Append(" /TESTMODE");
            if (opts.TestDelay > 0) args.Append(" /TESTDELAY=").Append(opts.TestDelay);
        }

        _proc = Process.Start(new ProcessStartInfo(enginePath, args.ToString())
        {
            UseShellExecute = false,
            WorkingDirectory = _work,
        }) ?? throw new InvalidOperationException("The installer engine did not start.");
        Running = true;
        Log?.Invoke(new List<string>
        {
            "DalbeNix Setup " + Payload.Version + ": installing into " + installDir
                + (opts.TestMode ? " (test mode)" : ""),
            "models folder: " + modelsDir,
            "components: " + string.Join(", ", components),
        });

        // This log is under the install folder and may not exist yet. ReadNew returns nothing
        // until it does.
        var engineLog = Path.Combine(installDir, "logs", "setup_engine.log");
        Task.Run(() => Poll(engineLog));
    }

    string Flag(string name) => Path.Combine(_work, name);

    /// <summary>The UI's Cancel button: writes the cancel flag the engine watches.</summary>
    public void Cancel()
    {
        try
        {
            // Recreated in case the work folder was removed. Failures are ignored.
            Directory.CreateDirectory(_work);
            File.WriteAllText(Flag("cancel.flag"), "cancel");
        }
        catch { }
    }

    /// <summary>Skips the current app/runtime install, leaving setup to continue.</summary>
    public void SkipPanel()
    {
        try
        {
            Directory.CreateDirectory(_work);
            File.WriteAllText(Flag("skip-ae.flag"), "skip");
        }
        catch { }
    }

    static string? ReadShared(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8, true);
            return sr.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>Tracks a tailed log between polls.</summary>
    sealed class Tail
    {
        public long Pos;
        public string Partial = "";
        public readonly List<string> Recent = new();
    }

    /// <summary>Incrementally reads everything appended to a shared log since the last poll.</summary>
    static List<string> ReadNew(string path, Tail t)
    {
        var lines = new List<string>();
        try
        {
            if (!File.Exists(path)) return lines;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved position was rewritten, so it is read again from the
            // start.
            if (fs.Length < t.Pos) t.Pos = 0; // file restarted
            fs.Seek(t.Pos, SeekOrigin.Begin);
            // Sized to the length at open. Bytes appended after that are picked up on the next
            // poll.
            var buf = new byte[fs.Length - t.Pos];
            var n = fs.Read(buf, 0, buf.Length);
            t.Pos += n;
            var parts = (t.Partial + Encoding.UTF8.GetString(buf, 0, n).TrimStart('\uFEFF')).Replace("\r\n", "\n").Split('\n');
            // The last piece has no newline yet. It is held back and joined to the next chunk.
            t.Partial = parts[^1];
            foreach (var raw in parts[..^1])
            {
                if (raw.Length == 0) continue;
                lines.Add(raw);
                // Tail.Recent feeds the failure summary + log tail, so it drops the same
                // file-listing noise the live feed drops.
                if (!Noise.Any(raw.Contains))
                {
                    t.Recent.Add(raw);
                    // Only the 60 most recent non-noise lines are kept.
                    if (t.Recent.Count > 60) t.Recent.RemoveAt(0);
                }
            }
        }
        catch { }
        return lines;
    }

    void Poll(string engineLog)
    {
        var outer = new Tail();
        var inner = new Tail();
        var lastStatus = "";
        JsonObject? last = null;
        // Disposed when the poll ends, so the engine's process handle is released.
        using var proc = _proc!;

        while (true)
        {
            // Read before the final reads, so the pass that sees the exit still drains status and
            // log lines written just before it.
            var exited = proc.HasExited;

            var s = ReadShared(_statusFile);
            if (s is not null && s != lastStatus)
            {
                try
                {
                    if (JsonNode.Parse(s) is JsonObject o)
                    {
                        // Kept only after a successful parse, so a half-written file is read again
                        // on the next poll rather than skipped.
                        lastStatus = s;
                        last = o;
                        // Subscribers get a copy, so they cannot alter the object kept in last.
                        Status?.Invoke((JsonObject)o.DeepClone());
                    }
                }
                catch { /* mid-write */ }
            }

            var merged = ReadNew(_logFile, outer)
                .Where(l => !Noise.Any(l.Contains))
                .Select(StripStamp)
                .ToList();
            // Engine log lines are not noise-filtered or stamp-stripped, only prefixed.
            merged.AddRange(ReadNew(engineLog, inner).Select(l => "engine  " + l));
            if (merged.Count > 0) Log?.Invoke(merged);

            if (exited) break;
            Thread.Sleep(300);
        }

        // If no status was ever parsed, the run does not count as cancelled.
        var cancelled = last?["phase"]?.GetValue<string>() == "cancelled";
        var rolledBack = false;
        if (cancelled && _fresh)
        {
            // The user bailed mid-install on a NEW folder: don't leave a half-built tree
            // behind - remove what was copied.
            Log?.Invoke(new() { "cancelled: removing the files copied so far" });
            rolledBack = Rollback();
            Log?.Invoke(new() { rolledBack ? "removed" : "could not remove every file" });
        }
        Running = false;

        // The summary uses at most 25 outer lines and 15 engine lines.
        var tail = outer.Recent.Skip(Math.Max(0, outer.Recent.Count - 25)).Select(StripStamp).ToList();
        tail.AddRange(inner.Recent.Skip(Math.Max(0, inner.Recent.Count - 15)).Select(l => "engine  " + l));
        Finished?.Invoke(new JsonObject
        {
            ["exitCode"] = proc.ExitCode,
            ["status"] = last?.DeepClone() ?? new JsonObject(),
            ["logTail"] = new JsonArray(tail.Select(l => JsonValue.Create(l)).ToArray()),
            ["setupLog"] = _logFile,
            ["fresh"] = _fresh,
            ["rolledBack"] = rolledBack,
        });
    }

    /// <summary>Runs the installed tree's own uninstaller in rollback mode and waits for it
    /// to remove itself.</summary>
    bool Rollback()
    {
        try
        {
            var unins = Path.Combine(_installDir, "unins000.exe");
            // With no uninstaller, the rollback counts as done only if the folder is already gone.
            if (!File.Exists(unins)) return !Directory.Exists(_installDir);
            var rbArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /ROLLBACK"
                + (_testMode ? " /TESTMODE" : "");
            using var p = Process.Start(new ProcessStartInfo(unins, rbArgs) { UseShellExecute = false });
            // Waits up to 120 s for the process. The loop below then waits up to another 60 s (120
            // × 500 ms) for unins000.exe to disappear, because the process can exit before its
            // file is gone.
            p?.WaitForExit(120_000);
            for (int g = 0; g < 120 && File.Exists(unins); g++) Thread.Sleep(500);
            return !File.Exists(unins);
        }
        catch { return false; }
    }

    static readonly string[] Noise =
    {
        "Time stamp of", "Dest file exists", "Dest file is protected",
        "Non-default bitness", "Installing the file.", "Skipping due to", "-- File entry --",
    };

    /// <summary>Shortens an Inno log line's "yyyy-MM-dd HH:mm:ss.fff" stamp to the time of day.</summary>
    static string StripStamp(string l) =>
        l.Length > 26 && l[4] == '-' && l[7] == '-' && l[10] == ' ' && l[13] == ':'
            ? l.Substring(11, 8) + "  " + l.Substring(23).TrimStart()
            : l;

    /// <summary>Deletes the work directory. A failure path may keep the log so its
    /// location survives for support.</summary>
    public void Cleanup(bool keepLog)
    {
        try
        {
            if (!Directory.Exists(_work)) return;
            foreach (var f in Directory.GetFiles(_work))
            {
                // With keepLog, setup.log and the folder stay, and every other file is deleted.
                if (keepLog && f.EndsWith("setup.log", StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); } catch { }
            }
            if (!keepLog) Directory.Delete(_work, true);
        }
        catch { }
    }
}
