using DalbeNix.Setup;
using Xunit;

public class SystemInfoTests
{
    [Fact]
    public void SpaceNamesEachProblemAndMeasuresTheNearestExistingFolder()
    {
        // Every check runs in test mode.
        string Problem(string path, string kind = "install", bool test = true) =>
            SystemInfo.Space(path, kind, test)["problem"]!.GetValue<string>();

        // A whitespace-only path counts as no folder.
        Assert.Equal("Choose a folder.", Problem("  "));
        Assert.Equal("Use a full folder path.", Problem(Path.Combine("relative", "folder")));
        // GetTempFileName creates a real file, which must be rejected as a folder.
        var file = Path.GetTempFileName();
        try { Assert.Equal("That path is a file.", Problem(file)); }
        finally { File.Delete(file); }

        // Two missing levels make Space walk up to the temp folder. Models need 0 GB in test mode.
        var missing = Path.Combine(Path.GetTempPath(), "no-such-" + Guid.NewGuid().ToString("N"), "DalbeNix");
        var r = SystemInfo.Space(missing, "models", true);
        Assert.Equal("", r["problem"]!.GetValue<string>());
        Assert.Equal(0, r["needGb"]!.GetValue<int>());
        // GetTempPath ends with a separator, so both sides are trimmed before comparing.
        Assert.Equal(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                     r["existingParent"]!.GetValue<string>().TrimEnd(Path.DirectorySeparatorChar));
        Assert.True(r["freeGb"]!.GetValue<double>() > 0);
    }

    [Fact]
    public void CollectTellsWhetherDalbeNixIsAlreadyInstalledInTheFolder()
    {
        var dir = InnoRunnerTests.TempDir();
        // A missing folder is not installed. An existing settings.json alone makes it count as
        // installed.
        Assert.False(SystemInfo.Collect(dir)["installed"]!.GetValue<bool>());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{}");
        try { Assert.True(SystemInfo.Collect(dir)["installed"]!.GetValue<bool>()); }
        finally { Directory.Delete(dir, true); }
    }
}
