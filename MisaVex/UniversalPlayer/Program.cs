/*
 * Picks one run mode from the command-line arguments. Probe and staging switches return an exit
 * code (0 on success) before any WinForms setup, and --register writes a per-user URL-scheme
 * handler. Every other path runs inside a diagnostic session that records unhandled exceptions and
 * is disposed at the end. That session covers link launches, startup updates, the local
 * connect/watch launches and the player window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MisaVex.UniversalPlayer;

static class Program {
    [STAThread]
    private static int Main(string[] args) {
        // The three probe switches run before ApplicationConfiguration.Initialize, so they answer
        // through the exit code alone and never touch WinForms.
        if (args is { Length: 1 } && args[0] == "--update-probe")
            return File.Exists(PlayerUpdates.RendererPackagePath) ? 0 : 1;
        if (args is { Length: 1 } && args[0] == "--setup-probe")
            return PlayerUpdates.InstalledRendererVersion() >= PlayerUpdates.CurrentRenderer ? 0 : 1;
        if (args is { Length: 1 } && args[0] == "--stage-player-update")
            return PlayerUpdates.Channel.StagePlayerUpdateAsync().GetAwaiter().GetResult();
        ApplicationConfiguration.Initialize();
        if (args is { Length: 1 } && args[0] == "--register") {
            // Writing under HKCU needs no elevation; the "%1" in the open command hands the
            // clicked link over as the single argument that the branches below match.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\drmxplayer");
            key.SetValue("", "URL:MISAVEX player app");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon"))
                icon.SetValue("", "\"" + Environment.ProcessPath + "\",0");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", "\"" + Environment.ProcessPath + "\" \"%1\"");
            return 0;
        }
        var diagnostics = WindowsDiagnostics.WindowsAppDiagnosticSession.Start("playready-player", typeof(Program).Assembly.GetName().Version);
        try {
            // A drmxplayer: link skips TryUpdateAtStartup; a false result from StartPlayerForLink
            // falls through to the handling below.
            if (args is { Length: 1 } && args[0].StartsWith("drmxplayer:", StringComparison.OrdinalIgnoreCase)) {
                if (PlayerUpdates.Channel.StartPlayerForLink(args))
                    return 0;
            }
            else if (PlayerUpdates.Channel.TryUpdateAtStartup(args, "MISAVEX player app", true))
                return 0;
            // The "or" pattern accepts the link with or without a trailing slash.
            if (args is { Length: 1 } && args[0] is "drmxplayer://php-connect" or "drmxplayer://php-connect/")
                return PhpLocalLaunch.RunAsync(false).GetAwaiter().GetResult();
            if (args is { Length: 1 } && args[0] is "drmxplayer://php-watch" or "drmxplayer://php-watch/")
                return PhpLocalLaunch.RunAsync(true).GetAwaiter().GetResult();
            if (args is { Length: 1 }) {
                var url = args[0];
                using PlayerWindow window = new(url, diagnostics);
                using var context = new ApplicationContext(window);
                // Without ExitThread the message loop of the context would keep running after the
                // window closes.
                window.FormClosed += (_, _) => { context.ExitThread(); };
                window.StartWatch(url);
                Application.Run(context);
                return 0;
            }
            // The renderer install is started without being awaited, so the window opens at once.
            _ = Task.Run(() => PlayerUpdates.TryInstallVersionedRendererAsync(CancellationToken.None, false));
            Application.Run(new PlayerWindow(null, diagnostics));
            return 0;
        }
        catch (Exception ex) {
            // The exception is recorded and then rethrown with its original stack trace.
            diagnostics?.RecordUnhandledException(ex);
            throw;
        }
        finally {
            diagnostics?.Dispose();
        }
    }
}
