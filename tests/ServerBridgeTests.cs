using System.Text.Json.Nodes;
using DalbeNix.Setup;
using Xunit;

public class ServerBridgeTests
{
    [Fact]
    public async Task InstalledServerDownloadsTheModelsAndPassesOnItsErrors()
    {
        var dir = InnoRunnerTests.TempDir();
        var models = Path.Combine(dir, "models");
        try
        {
            // Before any install there is no python.exe, so Start fails at once instead of waiting
            // out 5 s.
            Assert.Equal("no_python", (await new ServerBridge(dir).Start(5))["code"]!.GetValue<string>());

            // Installing with samdetect provides the engine the server runs on.
            new InnoRunnerTests.Run().Install(dir, models, new[] { "app", "samdetect" }, sam: "2025-11-19");
            var server = new ServerBridge(dir);
            Assert.True((await server.Start(30))["ok"]!.GetValue<bool>());
            Assert.True((await server.Call("POST", "/models/download", null))!["started"]!.GetValue<bool>());
            JsonNode status;
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Polls every 200 ms until the download stops running or 60 s pass.
            do
            {
                await Task.Delay(200);
                status = (await server.Call("GET", "/models/status", null))!;
            } while (status["running"]!.GetValue<bool>() && DateTime.UtcNow < deadline);
            Assert.Equal("", status["error"]!.GetValue<string>());
            Assert.True(status["done"]!.GetValue<bool>());
            Assert.Equal(100, status["percent"]!.GetValue<int>());
            Assert.True(File.Exists(Path.Combine(models, "sam3.1.pt")));

            // A failing status with a JSON error surfaces the server's message as the exception
            // text.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Call("GET", "/nothing", null));
            Assert.Equal("Unknown request: GET /nothing", e.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
