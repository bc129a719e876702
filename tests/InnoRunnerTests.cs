using System.Text.Json.Nodes;
using DalbeNix.Setup;
using Xunit;

public class InnoRunnerTests
{
    /// <summary>One run as MainWindow joins it: the runner's events collected, Finished awaited.</summary>
    internal sealed class Run
    {
        public readonly InnoRunner Runner = new();
        public readonly List<string> Lines = new();
        /// <summary>
        /// TrySetResult keeps only the first Finished result.
        /// </summary>
        readonly TaskCompletionSource<JsonObject> _finished = new();

        public Run(Action<InnoRunner, JsonObject>? onStatus = null)
        {
            // Log may be raised off the test thread, so Lines is locked.
            Runner.Log += l => { lock (Lines) Lines.AddRange(l); };
            // The runner is passed in so a test can Cancel or SkipPanel from inside a status
            // event.
            Runner.Status += s => onStatus?.Invoke(Runner, s);
            Runner.Finished += r => _finished.TrySetResult(r);
        }

        public JsonObject Install(string dir, string models, string[] components, string switches = "/TESTMODE", string sam = "")
        {
            // Split on single spaces, as the real command line would arrive.
            Runner.Start(dir, models, components, Options.Parse(switches.Split(' ')), sam);
            // The wait is capped at 60 s and throws on timeout. Cleanup runs either way.
            try { return _finished.Task.Wait(TimeSpan.FromSeconds(60)) ? _finished.Task.Result : throw new TimeoutException(); }
            finally { Runner.Cleanup(false); }
        }
    }

    /// <summary>
    /// The folder is only named here, not created, so the runner sees it as fresh.
    /// </summary>
    internal static string TempDir() => Path.Combine(Path.GetTempPath(), "dalbenix-test-" + Guid.NewGuid().ToString("N")[..8]);

    static string Phase(JsonObject r) => r["status"]!["phase"]!.GetValue<string>();

    [Fact]
    public void InstallWritesTheComponentsAndSettingsAndFeedsCleanLogLines()
    {
        var dir = TempDir();
        // Models live outside the install folder, so settings.json must record the path as given.
        var models = Path.Combine(TempDir(), "models");
        var run = new Run();
        try
        {
            var r = run.Install(dir, models, new[] { "app", "ae", "samdetect" }, sam: "2025-11-19");
            Assert.Equal(0, r["exitCode"]!.GetValue<int>());
            Assert.Equal("done", Phase(r));
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "settings.json")))!;
            Assert.Equal(models, settings["models_dir"]!.GetValue<string>());
            Assert.True(File.Exists(Path.Combine(dir, "samdetect", "installed.txt")));
            // Log lines must carry an "hh:mm:ss" stamp followed by two spaces.
            Assert.Contains(run.Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d\d:\d\d:\d\d  Starting"));
            // File-entry markers and lines starting with "20" must not reach the log.
            Assert.DoesNotContain(run.Lines, l => l.Contains("-- File entry --") || l.StartsWith("20"));
            Assert.Contains("engine  engine runtime ready", run.Lines);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void CancelRollsBackOnlyAFreshFolderAndAFailedRunReportsItsError()
    {
        var fresh = TempDir();
        // Cancel fires on the first status. /TESTDELAY=1500 slows the steps so it lands mid-run.
        var r = new Run((runner, _) => runner.Cancel()).Install(fresh, Path.Combine(fresh, "models"),
            new[] { "app", "ae" }, "/TESTMODE /TESTDELAY=1500");
        Assert.Equal("cancelled", Phase(r));
        Assert.True(r["fresh"]!.GetValue<bool>() && r["rolledBack"]!.GetValue<bool>());
        Assert.False(Directory.Exists(fresh));

        // A folder that already holds a file is not fresh, so a cancel must leave it and its
        // contents.
        var used = TempDir();
        Directory.CreateDirectory(used);
        File.WriteAllText(Path.Combine(used, "mine.txt"), "keep");
        try
        {
            r = new Run((runner, _) => runner.Cancel()).Install(used, Path.Combine(used, "models"),
                new[] { "app", "ae" }, "/TESTMODE /TESTDELAY=1500");
            Assert.Equal("cancelled", Phase(r));
            Assert.False(r["fresh"]!.GetValue<bool>() || r["rolledBack"]!.GetValue<bool>());
            Assert.True(File.Exists(Path.Combine(used, "mine.txt")));

            // A folder under a file can't be created: the engine fails, and nothing is rolled back.
            r = new Run().Install(Path.Combine(used, "mine.txt", "DalbeNix"), used, new[] { "app" });
            Assert.Equal(4, r["exitCode"]!.GetValue<int>());
            Assert.Equal("failed", Phase(r));
            Assert.NotEqual("", r["status"]!["error"]!.GetValue<string>());
            Assert.False(r["rolledBack"]!.GetValue<bool>());
        }
        finally { Directory.Delete(used, true); }
    }

    [Fact]
    public void SkipPanelSkipsOnlyTheStepThatIsSkippable()
    {
        var dir = TempDir();
        try
        {
            // SkipPanel is sent for every skippable status; only the ae step is skipped and
            // resolve still installs.
            var r = new Run((runner, s) => { if (s["skippable"]!.GetValue<bool>()) runner.SkipPanel(); })
                .Install(dir, Path.Combine(dir, "models"), new[] { "app", "ae", "resolve" }, "/TESTMODE /TESTDELAY=1500");
            Assert.Equal("done", Phase(r));
            Assert.False(File.Exists(Path.Combine(dir, "ae", "installed.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "resolve", "installed.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
