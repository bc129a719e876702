using System.Diagnostics;
using System.Windows;

namespace DalbeNix.Setup;

/// <summary>Starts the setup window, or with /CLASSIC the engine's own wizard.</summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var opts = Options.Parse(args);
        if (opts.Classic)
        {
            // The fallback for a PC where the window can't open: the engine runs its own wizard.
            var work = Payload.NewWorkDir();
            try
            {
                var dir = opts.Dir.Length > 0 ? "/DIR=\"" + opts.Dir.Trim().TrimEnd('\\') + "\"" : "";
                using var p = Process.Start(new ProcessStartInfo(Payload.ExtractInno(work), dir)
                {
                    UseShellExecute = false,
                    WorkingDirectory = work,
                })!;
                p.WaitForExit();
                return p.ExitCode;
            }
            finally
            {
                try { Directory.Delete(work, true); } catch { }
            }
        }
        var window = new MainWindow(opts);
        new Application().Run(window);
        return window.ExitCode;
    }
}
