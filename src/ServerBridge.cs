using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DalbeNix.Setup;

/// <summary>
/// Starts the installed DalbeNix server on a free loopback port and forwards the page's API calls
/// to it, so the models are downloaded by the server itself.
/// </summary>
public sealed class ServerBridge
{
    /// <summary>
    /// One shared client for every bridge. The 30 s timeout covers each health probe and each Call.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly string _installDir;
    Process? _proc;
    int _port;

    public ServerBridge(string installDir) => _installDir = installDir;

    /// <summary>Starts the server and waits until /health answers, for at most timeoutSeconds.</summary>
    public async Task<JsonObject> Start(int timeoutSeconds)
    {
        // A live server is reused on its port. An exited one is started again on a new port.
        if (_proc is { HasExited: false }) return new JsonObject { ["ok"] = true };
        var python = Path.Combine(_installDir, "engine", ".venv", "Scripts", "python.exe");
        if (!File.Exists(python))
            return Failed("no_python", "The DalbeNix engine is not installed, so the models can't be downloaded.");
        // Port 0 lets the OS choose; the listener is released so the server can bind that port.
        _port = FreePort();
        var psi = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = _installDir,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // "-I" runs Python isolated, ignoring PYTHON* environment variables and user
        // site-packages.
        foreach (var arg in new[] { "-I", Path.Combine(_installDir, "alphaforge", "server.py"), "--port", _port.ToString() })
            psi.ArgumentList.Add(arg);
        _proc = Process.Start(psi)!;
        _proc.OutputDataReceived += (_, e) => { if (e.Data != null) Log.Write("server: " + e.Data); };
        _proc.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Write("server: " + e.Data); };
        // Both redirected streams must be drained, or the child can block once a pipe buffer
        // fills.
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            // Checked before each probe so a crash is reported at once with its exit code, not
            // after the deadline.
            if (_proc.HasExited)
                return Failed("exited", $"The DalbeNix server stopped (exit code {_proc.ExitCode}). See {Log.Path}.");
            try
            {
                using var health = await Http.GetAsync(Url("/health"));
                if (health.IsSuccessStatusCode) return new JsonObject { ["ok"] = true };
            }
            catch (HttpRequestException) { /* not listening yet */ }
            catch (TaskCanceledException) { /* not answering yet */ }
            await Task.Delay(300);
        }
        // The whole tree is killed so no leftover child keeps the port or files.
        try { _proc.Kill(entireProcessTree: true); } catch { /* gone */ }
        return Failed("timeout", "The DalbeNix server did not start in time.");
    }

    /// <summary>Sends one request to the server and returns its JSON answer (null when empty).</summary>
    public async Task<JsonNode?> Call(string method, string path, JsonNode? body)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), Url(path));
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // An empty or whitespace body gives null. A non-JSON body throws from Parse, even on an
        // error status.
        var json = text.Trim().Length > 0 ? JsonNode.Parse(text) : null;
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(json?["error"]?.ToString() ?? $"The DalbeNix server answered {(int)res.StatusCode}.");
        return json;
    }

    string Url(string path) => $"http://127.0.0.1:{_port}{path}";

    static JsonObject Failed(string code, string error) =>
        new() { ["ok"] = false, ["code"] = code, ["error"] = error };

    static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
