/*
 * Hosts a frameless WPF window whose whole surface is a WebView2 page, served from UI files
 * unpacked out of the executable's embedded resources. A text block sits behind the page and takes
 * over when the page fails. The page and the window talk only through JSON web messages: the page
 * sends {id, cmd, args}, OnMessage passes cmd to Handle, and the answer goes back as {id, ok,
 * result or error}, while Event pushes unrequested {evt, data} notifications such as install
 * progress. Handle drives the install through InnoRunner and the local server through
 * ServerBridge, and opens programs, links and folders through the shell. State shared across calls
 * lives in fields: _installDir is set by install and reused by later commands, _pageReady is set
 * only by the ready command, and _forceClose lets headless, auto and fallback runs close past the
 * guard in OnClosing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DalbeNix.Setup;

/// <summary>
/// The window that shows the install UI. It shows local assets only (no server URL), talks through a
/// small native message bridge, and runs NO install code itself - Inno still does the file work. If
/// WebView2 can't start, the window keeps its dark backdrop and tells the user to run the classic installer.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Virtual host name that is mapped onto the extracted UI folder. Origin is built from it, so
    /// the request filter and the navigation guard both follow any change here.
    /// </summary>
    private const string Host = "dalbenix-setup.example";
    /// <summary>
    /// Every allowed navigation must start with this prefix, compared case-insensitively in
    /// NavigationStarting.
    /// </summary>
    private const string Origin = "https://" + Host + "/";
    /// <summary>
    /// Sent as a header on every page file that WebResourceRequested answers. Scripts, styles,
    /// fonts and media may come only from the page's own origin, and images may also come from
    /// data: URIs. connect-src 'none' leaves the page no network access of its own, so server
    /// traffic has to go through the api command.
    /// </summary>
    private const string Csp = "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; "
        + "font-src 'self'; media-src 'self'; connect-src 'none'; base-uri 'none'; form-action 'none'; "
        + "object-src 'none'; frame-ancestors 'none'";
    // Version of the SAM 3.1 licence page the Setup UI shows.
    private const string SamLicenceVersion = "2025-11-19";

    private readonly Options _opts;
    private readonly WebView2 _web = new();
    private readonly Grid _root = new();
    private readonly TextBlock _fallback = new();
    /// <summary>
    /// Manifest resource names, with backslashes turned into forward slashes and matched
    /// case-insensitively, mapped to the original names that GetManifestResourceStream needs.
    /// </summary>
    private readonly Dictionary<string, string> _res;
    /// <summary>
    /// Set only by the page's ready command. The watchdog and ShowFallback read it to decide
    /// whether a failure message may still replace the page.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// Empty until an install starts, then the full path of the chosen folder. serverStart,
    /// openGuide and SupportSend use DefaultInstallDir while it is still empty.
    /// </summary>
    private string _installDir = "";
    /// <summary>
    /// The current or last install run. It is cleaned up and replaced on each install command.
    /// </summary>
    private InnoRunner? _runner;
    /// <summary>
    /// Created on the first serverStart and kept for every later api call.
    /// </summary>
    private ServerBridge? _server;
    /// <summary>
    /// Set by the page through the modelsBusy command. While it is true, OnClosing refuses an
    /// ordinary close, just as it does while an install runs.
    /// </summary>
    private bool _modelsBusy;
    /// <summary>
    /// Lets headless, auto and fallback closes bypass the busy guard in OnClosing.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Set only after ExtractUi succeeds, so that OnClosing knows which folder to delete.
    /// </summary>
    private string? _uiDir;

    /// <summary>
    /// The window's result. A passing headless check gives 0, and an auto run gives 0 only when it
    /// ends on the done screen with exit code 0, otherwise 2. A headless run that reaches the
    /// fallback text gives 3.
    /// </summary>
    public int ExitCode { get; private set; }

    public MainWindow(Options opts)
    {
        _opts = opts;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Turning backslashes into forward slashes lets ExtractUi test one "ui/" prefix for every
        // name. ToDictionary throws if two names differ only in case or slash direction.
        _res = asm.GetManifestResourceNames().ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);

        Title = "DalbeNix Setup";
        Width = 920;
        Height = 620;
        ResizeMode = ResizeMode.CanMinimize;
        // There is no system frame, so the page draws its own title bar, and the drag, minimize
        // and close commands stand in for the caption buttons.
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The same near-black as the web view's DefaultBackgroundColor (11, 11, 12), so nothing
        // lighter shows before the page paints.
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0B, 0x0C));
        if (opts.OffScreen)
        {
            // Test captures only: never visible, never in the taskbar, never focused.
            ShowInTaskbar = false;
            ShowActivated = false;
        }
        // Logs the payload version and the options that shape this run.
        Log.Write($"start {Payload.Version} args: test={opts.TestMode} auto={opts.Auto} headless={opts.HeadlessCheck} dir={opts.Dir}");

        // Zero caption height and zero resize border leave the whole client area to the web view.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            UseAeroCaptionButtons = false,
        });

        try
        {
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/dalbenix.ico"));
        }
        catch
        {
            // A missing title-bar icon is harmless; it must never stop the window from opening.
        }

        // Matches the window background, so the web view shows the same colour while it loads.
        _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 11, 11, 12);
        _fallback.Text = "Starting DalbeNix Setup…";
        _fallback.Foreground = new SolidColorBrush(Color.FromRgb(0xA1, 0x9D, 0x96));
        _fallback.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        _fallback.FontSize = 14;
        _fallback.TextWrapping = TextWrapping.Wrap;
        _fallback.TextAlignment = TextAlignment.Center;
        _fallback.HorizontalAlignment = HorizontalAlignment.Center;
        _fallback.VerticalAlignment = VerticalAlignment.Center;
        _fallback.MaxWidth = 560;
        // The fallback text is added first and the web view second. The web view therefore lies on
        // top, and the text shows only while the web view is hidden or transparent.
        _root.Children.Add(_fallback);
        _root.Children.Add(_web);
        Content = _root;

        // DWM attributes need the native handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => ApplyDwm();
        // WebView2 starts once the window is loaded. InitWeb catches its own exceptions, so this
        // async handler has none to surface.
        Loaded += async (_, _) => await InitWeb();
        Closing += OnClosing;
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// In off-screen mode the window becomes a layered, click-through, non-activating tool window
    /// with alpha 0, so it renders but cannot be seen or clicked. Every run then asks DWM for dark
    /// mode, rounded corners and a dark border colour. The returned HRESULTs are not checked, so an
    /// attribute the system lacks does not stop the window.
    /// </summary>
    private void ApplyDwm()
    {
        var h = new WindowInteropHelper(this).Handle;
        if (_opts.OffScreen)
        {
            // Test captures: no taskbar button, no activation, and clicks pass through.
            const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
            const int WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020;
            // OR-ing keeps the existing extended styles and adds the four flags.
            SetWindowLong(h, GWL_EXSTYLE,
                GetWindowLong(h, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            // Fully transparent to the user: the capture reads the web view's pixels directly.
            SetLayeredWindowAttributes(h, 0, 0, 0x2 /*LWA_ALPHA*/);
        }
        int darkMode = 1, corner = 2, borderColor = 0x242322;  // DWMWCP_ROUND=2, border COLORREF 0x242322
        DwmSetWindowAttribute(h, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref darkMode, sizeof(int));
        DwmSetWindowAttribute(h, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref corner, sizeof(int));
        DwmSetWindowAttribute(h, 34 /*DWMWA_BORDER_COLOR*/, ref borderColor, sizeof(int));
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);

    /// <summary>
    /// Releasing mouse capture and then sending a non-client left-button-down on the caption hands
    /// the move to Windows. The page's drag command thus moves the frameless window as if a real
    /// title bar had been grabbed.
    /// </summary>
    private void DragWindow()
    {
        var h = new WindowInteropHelper(this).Handle;
        ReleaseCapture();
        SendMessage(h, 0xA1 /*WM_NCLBUTTONDOWN*/, 2 /*HTCAPTION*/, 0);
    }

    /// <summary>
    /// The steps run in a fixed order. The UI is unpacked and a writable user data folder is found
    /// before the environment is created. Settings, the host mapping, the request filter and all
    /// handlers are in place before Navigate, so the very first request already gets the CSP header
    /// and the guards. Any exception along the way ends in the fallback text rather than a blank
    /// window.
    /// </summary>
    private async Task InitWeb()
    {
        try
        {
            var ui = ExtractUi();
            Log.Write("ui extracted to " + ui);

            var userData = UserDataFolder(_opts.UiPreview);
            Log.Write($"webview2 user data {userData}, runtime {CoreWebView2Environment.GetAvailableBrowserVersionString()}");
            var env = await CoreWebView2Environment.CreateAsync(null, userData, new CoreWebView2EnvironmentOptions { Language = "en-US" });
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            Log.Write("webview2 ready");

            // A crash of a WebView2 process still replaces a ready page, because ShowFallback lets
            // messages containing "stopped" through after ready.
            core.ProcessFailed += (_, e) => { Log.Write("webview2 process failed: " + e.ProcessFailedKind); ShowFallback("The setup window stopped responding (" + e.ProcessFailedKind + ")."); };
            core.NavigationCompleted += (_, e) =>
            {
                Log.Write($"navigation completed ok={e.IsSuccess} status={e.WebErrorStatus} http={e.HttpStatusCode}");
                // A failed navigation shows the fallback text, and a successful one makes the web
                // view visible.
                if (!e.IsSuccess) { ShowFallback("The setup page could not load (" + e.WebErrorStatus + ")."); return; }
                _web.Visibility = Visibility.Visible;
            };

            var s = core.Settings;
            // Dev tools and browser accelerator keys both follow the DevTools option, so a normal
            // run has neither the inspector nor the browser's own shortcut keys.
            s.AreDevToolsEnabled = _opts.DevTools;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = _opts.DevTools;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            try { s.IsNonClientRegionSupportEnabled = true; } catch { /* not supported on some runtimes */ }

            // Deny blocks access to the mapped files from any other origin.
            core.SetVirtualHostNameToFolderMapping(Host, ui, CoreWebView2HostResourceAccessKind.Deny);
            // The page's own files are answered here, so that each carries the CSP header.
            core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                var file = Path.Combine(ui, Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath).TrimStart('/'));
                if (file.Contains("..") || !File.Exists(file)) return;
                var type = Path.GetExtension(file) switch { ".html" => "text/html", ".js" => "text/javascript", _ => "text/css" };
                // The whole file is read into memory and answered with status 200 and both
                // headers, so the CSP covers every file this handler serves.
                e.Response = env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK",
                    $"Content-Type: {type}; charset=utf-8\r\nContent-Security-Policy: {Csp}");
            };
            // Only navigations inside the page's own origin go ahead. External links therefore
            // have to go through the openExternal command.
            core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
            // Marking the request handled without supplying a window means no popup is ever
            // opened.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Every command from the page enters through OnMessage.
            core.WebMessageReceived += OnMessage;

            if (_opts.UiPreview)
            {
                // The flag is defined before any page script runs on each new document, so the
                // page can switch into preview from its first line.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.WISP_UI_PREVIEW = true;");
                Log.Write("ui preview: " + _opts.PreviewQuery);
            }
            var query = _opts.PreviewQuery;
            // A preview query is appended only in preview mode. For example, the query
            // "screen=done" gives index.html?screen=done.
            core.Navigate(Origin + "index.html" + (_opts.UiPreview && query.Length > 0 ? "?" + query : ""));

            // Not awaited, so the 12-second wait does not hold up InitWeb.
            _ = Watchdog();
        }
        catch (Exception e)
        {
            Log.Write("init failed: " + e);
            ShowFallback("DalbeNix Setup could not open its window: " + e.Message);
        }
    }

    /// <summary>
    /// Gives the page 12 seconds to send ready and otherwise shows the fallback. ShowFallback
    /// checks _pageReady again on the UI thread, so a ready that is handled before that check still
    /// keeps the page.
    /// </summary>
    private async Task Watchdog()
    {
        await Task.Delay(12_000);
        if (!_pageReady)
        {
            Log.Write("page not ready after 12 s");
            ShowFallback("The setup page did not start.");
        }
    }

    private void ShowFallback(string why)
    {
        // Callers include WebView2 events and code after awaits, so the change is posted to the UI
        // thread. Before ready, every message hides the web view. After ready, only messages
        // containing "stopped" (the process-failure text) do. A headless check closes at once with
        // exit code 3, so an automated run ends instead of waiting.
        Dispatcher.InvokeAsync(() =>
        {
            if (_pageReady && !why.Contains("stopped")) return;
            _web.Visibility = Visibility.Hidden;
            _fallback.Text = why
                + "\n\nClose this window and run DalbeNix-Setup.exe /CLASSIC for the classic installer."
                + (_opts.TestMode ? "\n\nLog: " + Log.Path : "");
            _fallback.Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF0, 0xEC));
            if (_opts.HeadlessCheck) { ExitCode = 3; _forceClose = true; Close(); }
        });
    }

    /// <summary>
    /// WebView2 needs a writable user data folder. Normal runs use a per-user folder under
    /// LocalAppData, preview runs a temp folder, and WEBVIEW2_USER_DATA_FOLDER overrides both. If the
    /// preferred folder can't be created or written, fall back to a temp folder and log why,
    /// so the window still opens.
    /// </summary>
    private static string UserDataFolder(bool preview)
    {
        var configured = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
        var preferred = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : preview
            ? Path.Combine(Path.GetTempPath(), "DalbeNix-Setup", "WebView2-preview")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalbeNix", "Setup", "WebView2");
        var fallback = Path.Combine(Path.GetTempPath(), "DalbeNix-Setup", "WebView2");
        // Each candidate is created and then proven writable by writing and deleting a probe file,
        // and the first one that passes is returned. For example, if the LocalAppData folder is
        // read-only, the failure is logged and the temp folder is used.
        foreach (var folder in new[] { preferred, fallback })
        {
            try
            {
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ".write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return folder;
            }
            catch (Exception ex)
            {
                Log.Write($"user data folder not writable: {folder} ({ex.Message})");
            }
        }
        // Reached only when both folders fail. InitWeb catches this and shows the fallback text.
        throw new InvalidOperationException("No writable folder for the setup window.");
    }

    private string ExtractUi()
    {
        // A per-process folder, wiped first so stale assets are never shown.
        var dir = Path.Combine(Path.GetTempPath(), "DalbeNix-Setup", $"ui-{Environment.ProcessId}");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var count = 0;
        foreach (var (name, key) in _res)
        {
            if (!name.StartsWith("ui/", StringComparison.OrdinalIgnoreCase)) continue;
            // Dropping the first three characters removes the "ui/" prefix.
            var rel = name[3..].Replace('/', Path.DirectorySeparatorChar);
            if (rel.Contains("..")) continue;
            var path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var s = asm.GetManifestResourceStream(key)!;
            using var f = File.Create(path);
            s.CopyTo(f);
            count++;
        }
        if (!File.Exists(Path.Combine(dir, "index.html")))
            throw new InvalidOperationException("The setup page is missing from this file. Download it again.");
        Log.Write($"ui files: {count}");
        // Recorded only after a complete extraction, for deletion in OnClosing.
        _uiDir = dir;
        return dir;
    }

    /// <summary>
    /// May be called from any thread, so the send is posted to the UI thread. A send that fails,
    /// for instance because the web view is gone, is swallowed.
    /// </summary>
    private void Post(object message) => Dispatcher.InvokeAsync(() =>
    {
        try { _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }
        catch { /* page closed */ }
    });

    /// <summary>
    /// Notifications have the shape {evt, data} and carry no id, unlike the {id, ok, ...} replies
    /// that OnMessage posts.
    /// </summary>
    private void Event(string name, JsonNode? data) => Post(new { evt = name, data });

    /// <summary>
    /// Expects {id, cmd, args}. Text that does not parse to a JSON object is dropped silently. A
    /// missing cmd becomes "" and reaches Handle's default case, and missing args become an empty
    /// object. A reply is posted only when the message carried an id, and an exception from Handle
    /// becomes ok=false with the exception's message.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? msg;
        try { msg = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch { return; }
        if (msg == null) return;
        var id = msg["id"]?.GetValue<string>();
        var cmd = msg["cmd"]?.GetValue<string>() ?? "";
        var args = msg["args"] as JsonObject ?? new JsonObject();
        try
        {
            var result = await Handle(cmd, args);
            if (id != null) Post(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            if (id != null) Post(new { id, ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Hosts that openExternal may open. The host must match an entry exactly, ignoring case, so a
    /// subdomain that is not listed is refused.
    /// </summary>
    private static readonly HashSet<string> LinkHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "github.com", "huggingface.co", "static.lightricks.com", "ltx.io", "product.example", "www.product.example",
        "www.nvidia.com", "nvidia.com",
    };

    /// <summary>
    /// An explicit Dir option wins: it is trimmed, loses trailing backslashes and is made absolute.
    /// Without it, the default is Programs\DalbeNix under LocalAppData.
    /// </summary>
    private string DefaultInstallDir()
    {
        if (!string.IsNullOrWhiteSpace(_opts.Dir))
            return Path.GetFullPath(_opts.Dir.Trim().TrimEnd('\\'));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalbeNix");
    }

    /// <summary>The models folder already in use on this computer (so a reinstall keeps its big models).</summary>
    private string DefaultModelsDir(string installDir)
    {
        try
        {
            var settings = Path.Combine(installDir, "settings.json");
            if (File.Exists(settings))
            {
                var parsed = JsonNode.Parse(File.ReadAllText(settings)) as JsonObject;
                var dir = parsed?["models_dir"]?.GetValue<string>();
                // Values of two characters or fewer are ignored, so a bare "D:" falls back to the
                // default. Forward slashes become backslashes.
                if (dir != null && dir.Length > 2) return dir.Replace('/', '\\');
            }
        }
        catch { /* fall back to the default below */ }
        // Used when settings.json is missing, unreadable or not valid JSON, or when the value is
        // missing or too short.
        return Path.Combine(installDir, "models");
    }

    /// <summary>
    /// Runs one page command and returns the JSON that OnMessage sends back. Throwing is how a
    /// command reports failure to the page. In preview mode only the window and diagnostic commands
    /// are allowed, so a preview cannot install or start other programs.
    /// </summary>
    private async Task<JsonNode?> Handle(string cmd, JsonObject a)
    {
        if (_opts.UiPreview && cmd is not ("ready" or "log" or "drag" or "minimize" or "close" or "snapshot"))
            throw new InvalidOperationException("Preview: " + cmd + " is not available.");
        switch (cmd)
        {
            // The page's first call, which supplies the version, the run flags and the suggested
            // folders.
            case "init":
                {
                    var dir = DefaultInstallDir();
                    return new JsonObject
                    {
                        ["version"] = Payload.Version,
                        ["testMode"] = _opts.TestMode,
                        ["auto"] = _opts.Auto,
                        ["autoCancel"] = _opts.AutoCancel,
                        ["defaults"] = new JsonObject { ["installDir"] = dir, ["modelsDir"] = DefaultModelsDir(dir) },
                    };
                }
            case "sysinfo":
                {
                    var dir = DefaultInstallDir();
                    // Collecting system details runs on a worker thread so the UI thread stays
                    // responsive.
                    return await Task.Run(() => SystemInfo.Collect(dir));
                }
            case "space":
                {
                    var path = a["path"]?.GetValue<string>() ?? "";
                    var kind = a["kind"]?.GetValue<string>() ?? "";
                    var r = SystemInfo.Space(path, kind, _opts.TestMode);
                    // An install folder that already has DalbeNix keeps its models there by default,
                    // so re-running setup doesn't download them a second time into a second folder.
                    if (kind == "install" && r["problem"]!.GetValue<string>() == "")
                    {
                        var dir = path.Trim().TrimEnd('\\');
                        // Only a folder that already holds settings.json reports a models folder.
                        // Any other folder reports an empty string.
                        r["existingModelsDir"] = File.Exists(Path.Combine(dir, "settings.json")) ? DefaultModelsDir(dir) : "";
                    }
                    return r;
                }
            case "browse":
                {
                    // Space is called here only for its existingParent value, which becomes the
                    // dialog's start folder when that folder exists. A cancelled dialog returns
                    // null.
                    var initial = SystemInfo.Space(a["initial"]?.GetValue<string>() ?? "", "models", true)["existingParent"]?.GetValue<string>();
                    var dialog = new Microsoft.Win32.OpenFolderDialog { Title = a["title"]?.GetValue<string>() ?? "", Multiselect = false };
                    if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) dialog.InitialDirectory = initial;
                    return dialog.ShowDialog(this) == true ? JsonValue.Create(dialog.FolderName) : null;
                }
            case "install":
                {
                    // Only one install may run at a time.
                    if (_runner?.Running == true) throw new InvalidOperationException("Setup is already running.");
                    var installDir = a["installDir"]?.GetValue<string>() ?? "";
                    var modelsDir = a["modelsDir"]?.GetValue<string>() ?? "";
                    // Unknown component names are dropped and duplicates removed. A missing
                    // components array means app alone, and app is inserted first when absent. For
                    // example, ["ae", "ae", "x"] becomes ["app", "ae"].
                    var wanted = (a["components"] as JsonArray)?.Select(x => x!.GetValue<string>()).Where(c => c is
                        "app" or "ae" or "resolve" or "desktop" or "samdetect").Distinct().ToList() ?? new List<string> { "app" };
                    if (!wanted.Contains("app")) wanted.Insert(0, "app");
                    // Only install SAM 3.1 when the licence checkbox was ticked for the current
                    // licence version (the UI sends the version it rendered; a stale page means "not agreed").
                    var samLicenceAccepted = a["samLicence"]?.GetValue<string>() == SamLicenceVersion;
                    if (!samLicenceAccepted) wanted.Remove("samdetect");
                    // Both folders are validated on the host side as well. The first non-empty
                    // problem text is thrown back to the page, and nothing starts.
                    var installProblem = SystemInfo.Space(installDir, "install", _opts.TestMode)["problem"]!.GetValue<string>();
                    if (installProblem != "") throw new InvalidOperationException(installProblem);
                    var modelsProblem = SystemInfo.Space(modelsDir, "models", _opts.TestMode)["problem"]!.GetValue<string>();
                    if (modelsProblem != "") throw new InvalidOperationException(modelsProblem);
                    // Kept so that later commands use the folder that was actually installed to.
                    _installDir = Path.GetFullPath(installDir.Trim());
                    // Any previous runner is cleaned up before a new one replaces it.
                    _runner?.Cleanup(false);
                    _runner = new InnoRunner();
                    // Runner events are forwarded as status, log and finished notifications, with
                    // log lines sent as a JSON array of strings.
                    _runner.Status += s => Event("status", s);
                    _runner.Log += lines => Event("log", new JsonArray(lines.Select(l => JsonValue.Create(l)).ToArray()));
                    _runner.Finished += r => Event("finished", r);
                    // The licence version is passed only when samdetect survived the checks above,
                    // and an empty string otherwise.
                    _runner.Start(installDir, modelsDir, wanted, _opts, wanted.Contains("samdetect") ? SamLicenceVersion : "");
                    return new JsonObject { ["started"] = true };
                }
            case "serverStart":
                {
                    if (_opts.TestMode)
                        return new JsonObject { ["ok"] = false, ["code"] = "test", ["error"] = "Test mode: the models are not downloaded." };
                    if (_runner?.Running == true) throw new InvalidOperationException("Setup is still installing.");
                    var installDir = _installDir.Length > 0 ? _installDir : DefaultInstallDir();
                    // The bridge is created once, bound to the install folder known at that
                    // moment, and reused by every later serverStart.
                    _server ??= new ServerBridge(installDir);
                    return await _server.Start(180);
                }
            case "api":
                {
                    // api calls need a prior serverStart in this window.
                    if (_server == null) throw new InvalidOperationException("The DalbeNix server was not started.");
                    return await _server.Call(a["method"]?.GetValue<string>() ?? "", a["path"]?.GetValue<string>() ?? "", a["body"]);
                }
            case "openStorage":
                Process.Start(new ProcessStartInfo("ms-settings:storagesense") { UseShellExecute = true });
                return true;
            case "modelsBusy":
                // A missing busy value clears the flag.
                _modelsBusy = a["busy"]?.GetValue<bool>() == true;
                return true;
            case "launchResolve":
                {
                    if (_opts.TestMode) return new JsonObject { ["message"] = "Test mode: DaVinci Resolve was not started" };
                    // An already running instance is left alone, and the page receives a message
                    // instead.
                    if (Process.GetProcessesByName("Resolve").Length > 0)
                        return new JsonObject { ["message"] = "DaVinci Resolve is already open. Restart it to load DalbeNix." };
                    var exe = SystemInfo.ResolveExe;
                    if (!File.Exists(exe)) throw new InvalidOperationException("DaVinci Resolve was not found.");
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                    return new JsonObject { ["message"] = "Starting DaVinci Resolve" };
                }
            case "cancel":
                _runner?.Cancel();
                return true;
            case "skipPanel":
                _runner?.SkipPanel();
                return true;
            case "copy":
                Clipboard.SetText(a["text"]?.GetValue<string>() ?? "");
                return true;
            case "openExternal":
                {
                    var url = a["url"]?.GetValue<string>() ?? "";
                    // Only this one exact mail link is exempt from the https and host checks
                    // below.
                    if (string.Equals(url, "mailto:support@helpdesk.example?subject=DalbeNix%20Setup", StringComparison.Ordinal))
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        return true;
                    }
                    // Any other URL must parse as an absolute https URL on a host in LinkHosts. It
                    // is then opened through its normalised AbsoluteUri.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !LinkHosts.Contains(u.Host))
                        throw new InvalidOperationException("This link is not allowed.");
                    Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                    return true;
                }
            case "launchAe":
                {
                    if (_opts.TestMode) return new JsonObject { ["message"] = "Test mode: After Effects was not started" };
                    if (Process.GetProcessesByName("AfterFX").Length > 0)
                        return new JsonObject { ["message"] = "After Effects is already open. Restart it to load the panel." };
                    var exe = SystemInfo.AfterEffectsExe(out _)
                              ?? throw new InvalidOperationException("After Effects was not found.");
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                    return new JsonObject { ["message"] = "Starting After Effects" };
                }
            case "openGuide":
                {
                    if (_opts.TestMode) return new JsonObject { ["message"] = "Test mode: the guide was not opened" };
                    var dir = _installDir.Length > 0 ? _installDir : DefaultInstallDir();
                    var path = Path.Combine(dir, "USER_GUIDE.md");
                    if (!File.Exists(path)) throw new InvalidOperationException("The quick-start guide was not found in the DalbeNix folder.");
                    Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                    return new JsonObject { ["message"] = "Opened the quick-start guide" };
                }
            case "supportSend":
                // The report process may run for minutes, so it is started on a worker thread.
                return await Task.Run(() => SupportSend(a["note"]?.GetValue<string>() ?? "",
                                                        a["email"]?.GetValue<string>() ?? ""));
            case "showFile":
                {
                    var path = a["path"]?.GetValue<string>() ?? "";
                    if (!File.Exists(path)) throw new InvalidOperationException("The file is not there any more.");
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                    return true;
                }
            case "openFolder":
                {
                    var path = a["path"]?.GetValue<string>() ?? "";
                    if (!Directory.Exists(path)) throw new InvalidOperationException("The folder is not there.");
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                    return true;
                }
            case "ready":
                // From here on, the watchdog and most fallback messages leave the page alone.
                _pageReady = true;
                _web.Visibility = Visibility.Visible;
                Log.Write($"page ready; window {ActualWidth:0}x{ActualHeight:0} at {Left:0},{Top:0}, " +
                          $"web {_web.ActualWidth:0}x{_web.ActualHeight:0}, dpi {VisualTreeHelper.GetDpi(this).DpiScaleX}");
                // A headless check starts only once the page is ready.
                if (_opts.HeadlessCheck) _ = HeadlessCheck();
                return null;
            case "log":
                Log.Write("page: " + (a["text"]?.GetValue<string>() ?? ""));
                return null;
            case "drag":
                DragWindow();
                return null;
            case "minimize":
                WindowState = WindowState.Minimized;
                return null;
            case "close":
                // An ordinary close still passes through OnClosing and may be refused while work
                // is in progress.
                Close();
                return null;
            case "snapshot":
                await Snapshot(a["name"]?.GetValue<string>() ?? "");
                return true;
            case "autoDone":
                {
                    // Runs that set a snapshot folder also receive the page's whole argument
                    // object as indented JSON.
                    if (_opts.Snapshots != null)
                        File.WriteAllText(Path.Combine(_opts.Snapshots, "auto-result.json"),
                                          a.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    var code = a["result"]?["exitCode"]?.GetValue<int>() ?? 1;
                    // Success needs both the done screen and a result exit code of 0, and a
                    // missing exitCode counts as 1. For example, screen "done" with exitCode 3
                    // gives 2.
                    ExitCode = a["screen"]?.GetValue<string>() == "done" && code == 0 ? 0 : 2;
                    _forceClose = true;
                    Close();
                    return null;
                }
            default:
                throw new InvalidOperationException("unknown command " + cmd);
        }
    }

    /// <summary>
    /// Runs the installed support_report.py to send the user's note (and e-mail, if it looks valid)
    /// with the logs, and returns the ticket or why it failed.
    /// </summary>
    private JsonNode SupportSend(string note, string email)
    {
        var root = _installDir.Length > 0 ? _installDir : DefaultInstallDir();
        var script = Path.Combine(root, "alphaforge", "support_report.py");
        var logsOut = Path.Combine(root, "logs");
        if (!File.Exists(script))
            return new JsonObject { ["ok"] = false, ["code"] = "no_script", ["logs"] = Directory.Exists(logsOut) ? logsOut : "",
                ["error"] = "The DalbeNix files are not on this computer, so the report can't be made here." };
        var python = SupportPython(root);
        if (python == null)
            return new JsonObject { ["ok"] = false, ["code"] = "no_python", ["logs"] = Directory.Exists(logsOut) ? logsOut : "",
                ["error"] = "Setup stopped before Python was installed, so the report can't be made here." };
        // A fresh work folder per call, named with the first 8 hex digits of a new GUID.
        var work = Path.Combine(Path.GetTempPath(), "DalbeNix-support-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        var noteFile = Path.Combine(work, "note.txt");
        var resultFile = Path.Combine(work, "result.json");
        // Notes longer than 2000 characters are cut to 2000 and written as UTF-8 without a
        // byte-order mark.
        File.WriteAllText(noteFile, note.Length > 2000 ? note[..2000] : note, new UTF8Encoding(false));
        var psi = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = root,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The Python Launcher needs -3 to pick a Python 3 interpreter. The venv and per-user
        // interpreters are run directly.
        if (python.EndsWith("py.exe", StringComparison.OrdinalIgnoreCase)) psi.ArgumentList.Add("-3");
        // ArgumentList quotes each item separately, so paths with spaces and the JSON hosts value
        // reach the script intact. -I runs Python in isolated mode.
        foreach (var arg in new[] { "-I", script, "--send", "--source", "installer",
                 "--root", root, "--note-file", noteFile,
                 "--hosts", "{\"installer\":\"" + Payload.Version + "\"}",
                 "--result-file", resultFile })
            psi.ArgumentList.Add(arg);
        // When the engine's venv is missing, the script is told to skip its engine check.
        if (!File.Exists(Path.Combine(root, "engine", ".venv", "Scripts", "python.exe")))
            psi.ArgumentList.Add("--no-engine-check");
        if (Regex.IsMatch(email, @"^[^@\s""]+@[^@\s""]+\.[^@\s""]+$"))
        {
            psi.ArgumentList.Add("--email");
            psi.ArgumentList.Add(email);
        }
        Log.Write("support report: " + python);
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read asynchronously so a full pipe cannot block the child while
            // this thread waits. Standard error is read only to drain it.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 180 seconds the whole process tree is killed. The result is then read from
            // whatever the script left behind.
            if (!p.WaitForExit(180_000)) { try { p.Kill(entireProcessTree: true); } catch { /* gone */ } }
            // The result file is preferred. Without it, the last line of standard output is parsed
            // as the JSON result.
            var raw = File.Exists(resultFile)
                ? File.ReadAllText(resultFile)
                : (stdout.Result ?? "").Trim().Split('\n').LastOrDefault() ?? "";
            // Text that fails to parse, or that is not an object, lands in the catch below, which
            // returns a generic failure plus the logs folder.
            var r = JsonNode.Parse(raw) as JsonObject ?? throw new InvalidOperationException("no result");
            return new JsonObject
            {
                ["ok"] = r["ok"]?.GetValue<bool>() == true,
                ["ticket"] = r["ticket"]?.ToString() ?? "",
                ["error"] = r["error"]?.ToString() ?? "",
                ["zip"] = r["zip"]?.ToString() ?? "",
            };
        }
        catch (Exception e)
        {
            Log.Write("support report failed: " + e.Message);
            return new JsonObject { ["ok"] = false, ["error"] = "The report couldn't be sent.",
                ["zip"] = "", ["logs"] = Directory.Exists(logsOut) ? logsOut : "" };
        }
        finally
        {
            // The note file is removed whether or not the report succeeded.
            try { File.Delete(noteFile); } catch { /* already gone */ }
        }
    }

    /// <summary>
    /// Waits 3.5 seconds after ready, saves one snapshot named headless_check, then closes with
    /// exit code 0 and bypasses the busy guard.
    /// </summary>
    private async Task HeadlessCheck()
    {
        await Task.Delay(3500);
        await Snapshot("headless_check");
        Log.Write("headless check done");
        ExitCode = 0;
        _forceClose = true;
        Close();
    }

    private async Task Snapshot(string name)
    {
        // Does nothing unless a snapshot folder is configured and a name is given.
        if (_opts.Snapshots == null || string.IsNullOrWhiteSpace(name)) return;
        Directory.CreateDirectory(_opts.Snapshots);
        // Only letters, digits, '-' and '_' are kept, so the file stays inside the snapshot
        // folder. For example, "../x y" becomes "xy".
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var path = Path.Combine(_opts.Snapshots, $"app_{safe}@{dpi:0.##}x.png");
        await using var fs = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
    }

    /// <summary>
    /// Find a Python to run the support report with. Preference order: the engine's own venv,
    /// then any uv Python 3.12 for this user, then the Python Launcher.
    /// </summary>
    private static string? SupportPython(string installDir)
    {
        var venv = Path.Combine(installDir, "engine", ".venv", "Scripts", "python.exe");
        if (File.Exists(venv)) return venv;
        var appData = Environment.GetEnvironmentVariable("APPDATA") ?? "";
        var uvPythons = Path.Combine(appData, "uv", "python");
        try
        {
            if (appData.Length > 0 && Directory.Exists(uvPythons))
            {
                // Among the cpython-3.12* folders that contain python.exe, the last in
                // case-insensitive name order is chosen. Any error while listing is ignored, and
                // the search moves on to the launcher.
                var dir = Directory.GetDirectories(uvPythons, "cpython-3.12*")
                    .Where(d => File.Exists(Path.Combine(d, "python.exe")))
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).LastOrDefault();
                if (dir != null) return Path.Combine(dir, "python.exe");
            }
        }
        catch { /* ignore */ }
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        foreach (var candidate in new[]
        {
            Path.Combine(local, "Programs", "Python", "Launcher", "py.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "py.exe"),
        })
        {
            // Both launcher locations are tried only when LOCALAPPDATA is set.
            if (local.Length > 0 && File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// While an install runs or the page reports model work, an ordinary close is cancelled and the
    /// page receives closeRequested. Closes with _forceClose set skip this check. An allowed close
    /// cleans up the runner and deletes the extracted UI folder, ignoring any error from the
    /// delete.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_forceClose && ((_runner?.Running ?? false) || _modelsBusy))
        {
            e.Cancel = true;
            Event("closeRequested", null);
            return;
        }
        _runner?.Cleanup(false);
        try { if (_uiDir != null) Directory.Delete(_uiDir, true); } catch { /* best effort */ }
        Log.Write("closing, exit code " + ExitCode);
    }

}
