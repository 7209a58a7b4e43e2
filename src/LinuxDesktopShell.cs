using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Activation;
using Garvora.Platform.Linux.Autostart;
using Garvora.Platform.Linux.Desktop.Accessibility;
using Garvora.Platform.Linux.Desktop.Tray;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;
using Garvora.Platform.Linux.Tray;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Desktop
{
    /// <summary>
    /// KeepAlive true gives a tray and close-to-tray; false means no tray, and closing the window
    /// quits.
    /// </summary>
    public sealed record LinuxAppIdentity(
        string App,
        string Surface,
        string Binary,
        string DisplayName,
        IReadOnlyList<string> Schemes,
        bool KeepAlive = true);

    /// <summary>
    /// Leaving ConcealedTitle null turns off the one-time hint shown on first hide.
    /// </summary>
    public sealed record LinuxShellTexts
    {
        public string Open { get; init; } = "Open";

        public string Exit { get; init; } = "Exit";

        public string Autostart { get; init; } = "Start at login";

        public string? ConcealedTitle { get; init; }

        public string? ConcealedBody { get; init; }
    }

    /// <summary>
    /// Once-per-process desktop shell: single instance, close to tray, autostart, notifications,
    /// activation protocol. The process-level objects (relay, protocol, autostart, presenter) are
    /// created in Start, before the window; Attach connects them to the lifetime and the window.
    /// </summary>
    public sealed class LinuxDesktopShell : IDisposable
    {
        private readonly ICoreLog _log;
        private IClassicDesktopStyleApplicationLifetime? _desktop;
        private bool _hinted;

        public LinuxAppIdentity Identity { get; }

        public LinuxAppLayout Layout { get; }

        /// <summary>null when single instance is off.</summary>
        public LinuxActivationRelay? Relay { get; }

        public LinuxProtocol Protocol { get; }

        public LinuxAutostart Autostart { get; }

        public LinuxNotificationPresenter Presenter { get; }

        public NotificationCenter Notifications { get; }

        /// <summary>How the process was launched, parsed from argv.</summary>
        public LaunchRequest Launch { get; }

        /// <summary>The session tray. null — until Attach; with KeepAlive=false the tray is skipped.</summary>
        public LinuxTray? Tray { get; private set; }

        public CloseToTray? Close { get; private set; }

        /// <summary>The main window. null — until Attach.</summary>
        public Window? Window { get; private set; }

        /// <summary>Raised for every handled launch; handler failures are logged.</summary>
        public event Action<LaunchRequest>? Launched;

        private LinuxDesktopShell(
            LinuxAppIdentity id,
            LinuxAppLayout layout,
            LinuxActivationRelay? relay,
            LaunchRequest launch,
            ICoreLog log,
            INotificationBus? bus,
            PushInstallations? installations)
        {
            Identity = id;
            Layout = layout;
            Relay = relay;
            Launch = launch;
            _log = log;
            Protocol = new LinuxProtocol(id.Surface, id.Schemes);
            Autostart = LinuxAutostart.For(id.App, id.Binary, id.DisplayName);
            Presenter = new LinuxNotificationPresenter(id.DisplayName, id.Binary, bus: bus, log: log);
            Notifications = new NotificationCenter(id.Surface, Presenter, installations, log: log);
        }

        /// <summary>
        /// Call from main() before the Application and the main window. A secondary instance forwards
        /// its argv to the primary one and gets null (exitCode 1 if forwarding failed).
        /// </summary>
        public static LinuxDesktopShell Start(
            LinuxAppIdentity id,
            string[] args,
            ICoreLog? log,
            out int exitCode,
            bool singleInstance = true,
            INotificationBus? bus = null,
            PushInstallations? installations = null)
        {
            log ??= NullCoreLog.Instance;
            exitCode = 0;
            LinuxAppLayout layout = LinuxAppPaths.For(id.App);
            // With singleInstance off there is no relay, and every launch runs as a primary
            // instance.
            LinuxActivationRelay? relay = singleInstance ? LinuxActivationRelay.For(layout, log) : null;
            if (relay != null && !relay.IsPrimary)
            {
                bool forwarded = relay.Forward(args, timeoutMs: 3000);
                // The secondary instance never listens, so the relay is disposed here rather than
                // kept for Dispose.
                relay.Dispose();
                // exitCode is 1 only when the primary instance did not take the argv within the
                // 3000 ms timeout.
                exitCode = forwarded ? 0 : 1;
                // A secondary instance gets null through the non-nullable return type, so callers
                // must check for null and exit with exitCode before building the Application.
                return null!;
            }

            LinuxProtocol protocol = new LinuxProtocol(id.Surface, id.Schemes);
            LaunchRequest req = protocol.Parse(args);
            return new LinuxDesktopShell(id, layout, relay, req, log, bus, installations);
        }

        /// <summary>
        /// Connects the process-level objects created in Start to the lifetime and the window:
        /// tray, autostart, close-to-tray, notification activations, relayed and initial argv.
        /// All activations are handled on the UI thread. KeepAlive=false: no tray, closing quits.
        /// </summary>
        public void Attach(
            Application app,
            IClassicDesktopStyleApplicationLifetime? desktop,
            Window window,
            Avalonia.Media.Imaging.Bitmap icon,
            LinuxShellTexts? texts = null,
            IEnumerable<TrayItem>? items = null,
            string? toolTip = null)
        {
            texts ??= new LinuxShellTexts();
            AtSpiItemsRefresh.Install();

            _desktop = desktop;
            Window = window;
            if (desktop != null && Identity.KeepAlive)
            {
                // The app must not end when the window is hidden to the tray; only Quit's Shutdown
                // ends it then.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            // Menu order is Open first, then the caller's items, then autostart and Exit last.
            List<TrayItem> trayItems =
            [
                new TrayItem(
                    "tray-open",
                    texts.Open,
                    Restore),
            ];
            if (items != null)
            {
                trayItems.AddRange(items);
            }

            // The checkbox starts from the state on disk at Attach time; ToggleAutostart re-reads
            // it after each change.
            trayItems.Add(new TrayItem(
                "tray-autostart",
                texts.Autostart,
                ToggleAutostart)
            {
                Checked = Autostart.IsEnabled,
            });
            trayItems.Add(new TrayItem(
                "tray-exit",
                texts.Exit,
                Quit));
            if (Identity.KeepAlive)
            {
                Tray = new LinuxTray(app, icon, toolTip ?? Identity.DisplayName, trayItems, Restore);
                // The host state is read on every close, so a tray host that appears or vanishes
                // later changes the outcome.
                Close = new CloseToTray(window, () => Tray?.Host ?? TrayHostState.Unavailable, true);
                Close.Concealed += action => OnConcealed(action, texts);

                // Without a tray host the window must not vanish without a trace.
                _ = ProbeTrayAsync();
            }

            // Posted so that Restore and activation run on the UI thread, whatever thread raises
            // Activated.
            Presenter.Activated += a =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Restore();
                    Notifications.Activate(a.Launch);
                });
            };

            // Relayed argv is parsed with the same Protocol as the first launch and handled as
            // forwarded.
            Relay?.Listen(
                args => Dispatcher.UIThread.Post(() => Handle(Protocol.Parse(args), forwarded: true)));

            // The first argv — through Post: the window is created and shown by then.
            Dispatcher.UIThread.Post(() => Handle(Launch, forwarded: false));
        }

        /// <summary>An autostart with a tray does not show the window.</summary>
        public bool ShowWindowAtStart => !Launch.FromAutostart || !Identity.KeepAlive;

        /// <summary>
        /// Before Attach this does nothing; with KeepAlive false there is no CloseToTray, so the
        /// window is shown directly.
        /// </summary>
        public void Restore()
        {
            Close?.Restore();
            if (Close == null && Window is { } window)
            {
                window.Show();
                window.Activate();
            }
        }

        public void Quit()
        {
            // Close.Quit must come first so the Closing handler lets the close through instead of
            // hiding. Shutdown is still needed under OnExplicitShutdown.
            Close?.Quit();
            _desktop?.Shutdown();
        }

        private void ToggleAutostart()
        {
            try
            {
                Autostart.Set(!Autostart.IsEnabled);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn("autostart", "запись автозапуска", ex);
            }

            // The checkbox is set from IsEnabled, not from the requested value, so it shows the
            // real state even after a failed write.
            Tray?.SetItem("tray-autostart", null, null, Autostart.IsEnabled);
        }

        private async Task ProbeTrayAsync()
        {
            // Tray is set before this runs. ConfigureAwait(true) resumes on the captured context,
            // because the code below touches the window.
            TrayHostState host = await Tray!.ProbeAsync().ConfigureAwait(true);
            if (host == TrayHostState.Available)
            {
                return;
            }

            _log.Info("tray", $"хоста трея нет ({host}) — окно при закрытии сворачивается в панель задач");
            // An autostart launch leaves the window hidden, but with no tray icon the user could
            // not reach it, so it is shown minimized.
            if (Window is { IsVisible: false } w && Launch.FromAutostart)
            {
                w.Show();
                w.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>First concealment — a single local tray.hint about the running app and the tray icon.</summary>
        private void OnConcealed(CloseAction action, LinuxShellTexts texts)
        {
            // The hint is shown only for Hide, not Minimize, and is suppressed when no title is
            // given.
            if (_hinted || action != CloseAction.Hide || texts.ConcealedTitle == null)
            {
                return;
            }

            // Set before posting, so a failed post is not retried on later hides.
            _hinted = true;
            // Silent: this is a passive session hint, not a work event (no OS sound).
            _ = Notifications.PostAsync(new AppNotification
            {
                Data = new Dictionary<string, string>
                {
                    ["eventId"] = "tray-hint-" + Environment.ProcessId,
                    ["type"] = "tray.hint",
                },
                Title = texts.ConcealedTitle,
                Body = texts.ConcealedBody,
                CollapseKey = "tray:hint",
                Silent = true,
                ExpiresIn = TimeSpan.FromSeconds(15),
            });
        }

        /// <summary>Launch handling. forwarded — from a secondary instance.</summary>
        private void Handle(LaunchRequest req, bool forwarded)
        {
            // The first launch relies on ShowWindowAtStart instead; a forwarded autostart must not
            // pop the window up.
            if (forwarded && !req.FromAutostart)
            {
                Restore();
            }

            // Each notification id restores the window and activates that notification; an empty
            // list does nothing.
            foreach (string eventId in req.Notifications)
            {
                Restore();
                Notifications.Activate(eventId);
            }

            // URIs only bring the window forward; acting on them is left to Launched subscribers.
            if (req.Uris.Count > 0)
            {
                Restore();
            }

            try
            {
                // A throwing subscriber stops the ones after it in the invocation list.
                Launched?.Invoke(req);
            }
            catch (Exception ex)
            {
                _log.Warn("activation", "обработчик запуска", ex);
            }
        }

        public void Dispose()
        {
            Tray?.Dispose();
            Presenter.Dispose();
            Relay?.Dispose();
        }
    }
}
