using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace DalbeNix.Setup;

/// <summary>What the welcome screen shows about this PC, and the space checks for the chosen folders.</summary>
public static class SystemInfo
{
    const double Gb = 1024.0 * 1024 * 1024;

    static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string ResolveExe =>
        Path.Combine(ProgramFiles, "Blackmagic Design", "DaVinci Resolve", "Resolve.exe");

    /// <summary>The newest After Effects found under Program Files, or null; count is how many there are.</summary>
    public static string? AfterEffectsExe(out int count)
    {
        var adobe = Path.Combine(ProgramFiles, "Adobe");
        var found = Directory.Exists(adobe)
            ? Directory.GetDirectories(adobe, "Adobe After Effects *")
                .Select(d => Path.Combine(d, "Support Files", "AfterFX.exe")).Where(File.Exists)
                .OrderBy(File.GetLastWriteTimeUtc).ToList()
            : new List<string>();
        count = found.Count;
        return found.LastOrDefault();
    }

    public static JsonObject Collect(string installDir)
    {
        var (gpu, vram) = NvidiaGpu();
        AfterEffectsExe(out var ae);
        return new JsonObject
        {
            ["os"] = RuntimeInformation.OSDescription,
            ["cores"] = Environment.ProcessorCount,
            ["ramGb"] = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / Gb, 1),
            ["gpu"] = gpu,
            ["vramGb"] = vram,
            ["resolve"] = File.Exists(ResolveExe),
            ["afterEffects"] = ae,
            ["installed"] = File.Exists(Path.Combine(installDir, "settings.json")),
        };
    }

    /// <summary>The first NVIDIA GPU's name and memory, or "" when there is none (or no driver).</summary>
    static (string Name, double VramGb) NvidiaGpu()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi)!;
            var line = p.StandardOutput.ReadLine() ?? "";
            p.WaitForExit(10_000);
            var parts = line.Split(',');
            var mib = parts.Length > 1 ? double.Parse(parts[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture) : 0;
            return (parts[0].Trim(), Math.Round(mib / 1024, 1));
        }
        catch { return ("", 0); }
    }

    /// <summary>Checks a folder the user chose: kind "install" or "models" sets the space it needs.</summary>
    public static JsonObject Space(string path, string kind, bool testMode)
    {
        var need = testMode ? 0 : kind == "models" ? 45 : 15;
        var r = new JsonObject { ["path"] = "", ["existingParent"] = "", ["freeGb"] = 0, ["needGb"] = need, ["problem"] = "" };
        path = path.Trim();
        if (path.Length == 0) return Problem(r, "Choose a folder.");
        if (!Path.IsPathFullyQualified(path)) return Problem(r, "Use a full folder path.");
        var full = Path.GetFullPath(path);
        r["path"] = full;
        if (File.Exists(full)) return Problem(r, "That path is a file.");
        // The folder may not exist yet: its space is the space of the nearest folder that does.
        var parent = full;
        while (parent != null && !Directory.Exists(parent)) parent = Path.GetDirectoryName(parent);
        if (parent == null) return Problem(r, "That drive is not available.");
        r["existingParent"] = parent;
        double free;
        try { free = Math.Round(new DriveInfo(parent).AvailableFreeSpace / Gb, 1); }
        catch { return Problem(r, "That drive is not available."); }
        r["freeGb"] = free;
        return free < need
            ? Problem(r, string.Create(CultureInfo.InvariantCulture, $"Not enough space: {free} GB free, {need} GB needed."))
            : r;
    }

    static JsonObject Problem(JsonObject r, string text)
    {
        r["problem"] = text;
        return r;
    }
}
