/*
 * Runs a sample desktop app on the Linux shell. Main strips the --no-tray flag, builds the app
 * identity and starts the shell. When Start returns null, Main exits with the code it gave; the
 * tests show this happens when another instance is already primary. Otherwise Main logs launches
 * and notification activations to the console and runs Avalonia with App, disposing the shell once
 * the lifetime returns. App builds the window and a tray item that posts numbered notifications,
 * then hands both to the shell, which decides whether the window shows at start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Simple;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Desktop.Tray;
using Garvora.Platform.Notifications;

namespace ShellExample
{
    /// <summary>The shell's log, on the console.</summary>
    public sealed class ConsoleLog : ICoreLog
    {
        public void Info(string area, string message) => Console.WriteLine($"[{area}] {message}");

        /// <summary>
        /// ex may be null, and then the line ends with a bare colon.
        /// </summary>
        public void Warn(string area, string message, Exception? ex) => Console.WriteLine($"[{area}] {message}: {ex?.Message}");
    }

    /// <summary>One window, handed to the shell, with a Notify item in the tray.</summary>
    public sealed class App(LinuxDesktopShell shell) : Application
    {
        /// <summary>
        /// Incremented before it is used, so the first post carries eventId example-1 and body
        /// "Notification 1".
        /// </summary>
        private int _posted;

        public override void OnFrameworkInitializationCompleted()
        {
            Styles.Add(new SimpleTheme());
            // The cast holds because Main starts the app with StartWithClassicDesktopLifetime.
            IClassicDesktopStyleApplicationLifetime desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
            Window window = new Window { Title = "Shell Example" };
            TrayItem notify = new TrayItem("notify", "Notify", () => shell.Notifications.PostAsync(new AppNotification
            {
                Data = new Dictionary<string, string> { ["eventId"] = $"example-{++_posted}", ["type"] = "example" },
                Title = "Shell Example",
                Body = $"Notification {_posted}",
                CollapseKey = "example",
            }));
            // The tests show ConcealedTitle becomes the summary of the one notification posted
            // when closing only hides the window.
            LinuxShellTexts texts = new LinuxShellTexts { ConcealedTitle = "Shell Example is still running", ConcealedBody = "Open it from the tray icon." };
            // A blank 32x32 bitmap serves as the icon, and Notify is the only custom tray item.
            shell.Attach(this, desktop, window, new RenderTargetBitmap(new PixelSize(32, 32)), texts, [notify]);
            if (shell.ShowWindowAtStart)
            {
                // The classic lifetime shows MainWindow at startup, so leaving it unset keeps the
                // window hidden, as for an autostart launch with a tray.
                desktop.MainWindow = window;
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            bool keepAlive = !args.Contains("--no-tray");
            // The flag is removed so that Avalonia never receives it, and it only sets keepAlive.
            args = args.Where(a => a != "--no-tray").ToArray();
            LinuxAppIdentity identity = new LinuxAppIdentity("shell-example", "desktop", Environment.ProcessPath!, "Shell Example", ["shellexample"], keepAlive);
            LinuxDesktopShell? shell = LinuxDesktopShell.Start(identity, args, new ConsoleLog(), out int exitCode);
            if (shell == null)
            {
                return exitCode;
            }

            shell.Launched += r => Console.WriteLine($"launched: autostart={r.FromAutostart} [{string.Join(", ", r.Notifications)}] [{string.Join(", ", r.Uris)}]");
            shell.Notifications.Activated += eventId => Console.WriteLine($"activated: {eventId}");
            // Disposing after the lifetime returns frees the primary role, so that a later launch
            // can become primary.
            using (shell)
            {
                return AppBuilder.Configure(() => new App(shell)).UsePlatformDetect().StartWithClassicDesktopLifetime(args);
            }
        }
    }
}
