namespace DalbeNix.Setup;

/// <summary>The command-line switches, Inno style and case-insensitive. Anything else is ignored.</summary>
public sealed class Options
{
    public bool TestMode { get; private set; }
    public int TestDelay { get; private set; }
    public bool Auto { get; private set; }
    public bool AutoCancel { get; private set; }
    public bool HeadlessCheck { get; private set; }
    public bool OffScreen { get; private set; }
    public bool UiPreview { get; private set; }
    public string PreviewQuery { get; private set; } = "";
    public bool DevTools { get; private set; }
    public string Dir { get; private set; } = "";
    public string? Snapshots { get; private set; }
    public bool Classic { get; private set; }

    public static Options Parse(IEnumerable<string> args)
    {
        var o = new Options();
        foreach (var arg in args)
        {
            // Only the first '=' splits, so "/PREVIEW=screen=done" keeps "screen=done" as the
            // value; a switch with no '=' gets "".
            var eq = arg.IndexOf('=');
            var value = eq < 0 ? "" : arg[(eq + 1)..];
            // The invariant culture keeps matching independent of the user's locale. Unknown
            // switches match no case and are dropped.
            switch ((eq < 0 ? arg : arg[..eq]).ToUpperInvariant())
            {
                case "/TESTMODE": o.TestMode = true; break;
                // A missing or unparsable value gives 0. Repeated switches overwrite, so the last
                // one wins.
                case "/TESTDELAY": o.TestDelay = int.TryParse(value, out var ms) ? ms : 0; break;
                case "/AUTO": o.Auto = true; break;
                case "/AUTOCANCEL": o.AutoCancel = true; break;
                case "/HEADLESSCHECK": o.HeadlessCheck = true; break;
                case "/OFFSCREEN": o.OffScreen = true; break;
                case "/PREVIEW": o.UiPreview = true; o.PreviewQuery = value; break;
                case "/DEVTOOLS": o.DevTools = true; break;
                case "/DIR": o.Dir = value; break;
                // Stays null unless the switch is present. A bare "/SNAPSHOTS" sets "".
                case "/SNAPSHOTS": o.Snapshots = value; break;
                case "/CLASSIC": o.Classic = true; break;
            }
        }
        return o;
    }
}
