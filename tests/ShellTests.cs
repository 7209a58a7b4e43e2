/*
 * Tests the Linux desktop shell under Avalonia's headless platform, with the test class itself
 * acting as both the log and the notification server. Start injects this instance as log and bus.
 * Attach gives the shell a window and then runs queued UI jobs. Warnings are kept only by area,
 * and each Notify call is kept as a pipe-joined line, so assertions compare literal strings. The
 * static constructor points the XDG folders at a fresh temp directory and clears the session bus
 * address before any test runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Simple;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Desktop.Accessibility;
using Garvora.Platform.Linux.Desktop.Tray;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;
using Garvora.Platform.Linux.Tray;
using Garvora.Platform.Notifications;
using Tmds.DBus;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Garvora.Platform.Linux.Desktop.Tests.ShellTests))]

namespace Garvora.Platform.Linux.Desktop.Tests
{
    /// <summary>Each test's log and notification server: warnings by area, each Notify as a line.</summary>
    public sealed class ShellTests : ICoreLog, INotificationBus
    {
        /// <summary>
        /// One temp directory is shared by every test in the class, so autostart entries from all
        /// tests land under it.
        /// </summary>
        private static readonly string Root = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _warnings = [];
        private readonly List<string> _sent = [];
        private Action<(uint id, string actionKey)>? _actionInvoked;
        /// <summary>
        /// Set to make NotifyAsync throw synchronously, which exercises the shell's warning path.
        /// </summary>
        private bool _fail;

        static ShellTests()
        {
            // No session bus, so no tray host.
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            // With no bus address, no real notification server or tray host can be reached.
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", null);
        }

        /// <summary>
        /// The AvaloniaTestApplication attribute builds the app from this method, and SimpleTheme
        /// gives headless controls their templates.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).AfterSetup(b => b.Instance!.Styles.Add(new SimpleTheme()));

        void ICoreLog.Info(string area, string message)
        {
        }

        void ICoreLog.Warn(string area, string message, Exception? ex) => _warnings.Add(area);

        ObjectPath IDBusObject.ObjectPath => "/";

        Task<uint> INotificationBus.NotifyAsync(string appName, uint replacesId, string appIcon, string summary, string body, string[] actions, IDictionary<string, object> hints, int expireTimeout)
        {
            // Example line: App|0|/bin/app|T|B|default,|[suppress-sound, True]|2000.
            _sent.Add($"{appName}|{replacesId}|{appIcon}|{summary}|{body}|{string.Join(",", actions)}|{string.Join(",", hints)}|{expireTimeout}");
            // Ids are the running count, so the first Notify returns 1 and the second returns 2,
            // which the activation test relies on.
            return _fail ? throw new InvalidOperationException() : Task.FromResult((uint)_sent.Count);
        }

        Task<IDisposable> INotificationBus.WatchActionInvokedAsync(Action<(uint id, string actionKey)> handler, Action<Exception>? onError)
        {
            _actionInvoked = handler;
            // Any disposable serves as the subscription token.
            return Task.FromResult<IDisposable>(new MemoryStream());
        }

        private LinuxDesktopShell Start(string app, string[] args, out int exitCode, bool keepAlive = true) =>
            LinuxDesktopShell.Start(new LinuxAppIdentity(app, "desktop", "/bin/app", "App", ["shellexample"], keepAlive), args, this, out exitCode, bus: this);

        private static Window Attach(LinuxDesktopShell shell, params TrayItem[] items)
        {
            Window window = new Window();
            shell.Attach(Application.Current!, null, window, new RenderTargetBitmap(new PixelSize(1, 1)), new LinuxShellTexts { ConcealedTitle = "Hidden" }, items);
            window.Show();
            // Flushes dispatcher work queued by Attach, such as the Launched event and launch
            // activations.
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        [AvaloniaFact]
        public void LaunchArgumentsAreHandledHereOrForwardedToThePrimary()
        {
            // Covers both --notification forms, a URI whose scheme differs only in case, and a URI
            // with another scheme, which must be dropped.
            LinuxDesktopShell primary = Start("launch", ["--autostart", "--notification=n1", "--notification", "n2", "SHELLEXAMPLE://open/1", "https://other"], out _);
            List<LaunchRequest> launched = [];
            List<string> activated = [];
            primary.Launched += launched.Add;
            primary.Notifications.Activated += activated.Add;
            Assert.False(primary.ShowWindowAtStart);
            // A second Start with the same app name finds the primary, returns null and exits with
            // 1 when it has nothing to forward.
            Assert.Null(Start("launch", [], out int exitCode));
            Assert.Equal(1, exitCode);

            Attach(primary);
            Assert.Contains(primary.Launch, launched);
            Assert.True(primary.Launch.FromAutostart);
            // Notification arguments given at launch come back as activations once the shell is
            // attached.
            Assert.Equal(["n1", "n2"], activated);
            Assert.Equal("shellexample://open/1", Assert.Single(primary.Launch.Uris).ToString());
            // Forwarding a notification to the primary exits with 0, and the primary raises the
            // activation on its UI thread.
            Assert.Null(Start("launch", ["--notification=n3"], out exitCode));
            Assert.Equal(0, exitCode);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("n3", activated[^1]);

            primary.Dispose();
            using LinuxDesktopShell next = Start("launch", [], out _);
            // Disposing the primary frees the role for the next launch.
            Assert.True(next.Relay!.IsPrimary);
        }

        [AvaloniaFact]
        public void TrayMenuTogglesStartAtLoginFromTheStateOnDisk()
        {
            // XDG_CONFIG_HOME points at Root, so the entry is written under Root/autostart.
            string folder = Path.Combine(Root, "autostart");
            using LinuxDesktopShell shell = Start("menu", [], out _);
            shell.Autostart.Set(true);
            Attach(shell, new TrayItem("notify", "Notify", () => { }));
            IList<NativeMenuItemBase> menu = TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items;
            // Index 2 follows the order Open, custom items, Start at login, Exit.
            NativeMenuItem autostart = (NativeMenuItem)menu[2];
            // Raising Clicked through the bridge acts like a click coming from the platform menu.
            INativeMenuItemExporterEventsImplBridge click = autostart;

            Assert.Equal(["Open", "Notify", "Start at login", "Exit"], menu.Select(i => ((NativeMenuItem)i).Header));
            Assert.True(autostart.IsChecked);
            click.RaiseClicked();
            Assert.False(autostart.IsChecked || Directory.EnumerateFiles(folder).Any());
            click.RaiseClicked();
            Assert.True(autostart.IsChecked);
            Assert.Equal("[Desktop Entry]\nType=Application\nName=App\nExec=/bin/app --autostart\n", File.ReadAllText(Path.Combine(folder, "menu.desktop")));

            // A failed write: the checkbox still shows what is on disk.
            Directory.Delete(folder, true);
            // A file at the folder's path makes the entry write fail.
            File.WriteAllText(folder, "");
            click.RaiseClicked();
            File.Delete(folder);
            // With the write failed and no entry on disk, the checkbox reads false and one warning
            // is logged under "autostart".
            Assert.False(autostart.IsChecked);
            Assert.Equal(["autostart"], _warnings);
        }

        [AvaloniaFact]
        public void ClosingMinimizesHidesWithOneHintOrCloses()
        {
            using LinuxDesktopShell shell = Start("close", [], out _);
            Window window = Attach(shell);
            window.Close();
            // With no tray host, closing minimizes and posts no hint.
            Assert.Equal(WindowState.Minimized, window.WindowState);
            Assert.Empty(_sent);

            // Reflection marks the tray host as available, since no real host exists here.
            typeof(LinuxTray).GetProperty("Host")!.SetValue(shell.Tray, TrayHostState.Available);
            shell.Restore();
            window.Close();
            Assert.False(window.IsVisible);
            shell.Restore();
            window.Close();
            // Two hides produced only one hint: silent, with a 15000 ms timeout and ConcealedTitle
            // as its summary.
            Assert.StartsWith("App|0|/bin/app|Hidden||default,|[suppress-sound, True]|15000", Assert.Single(_sent));
            shell.Restore();
            shell.Quit();
            // After Quit, closing really closes.
            Assert.Equal(CloseAction.Close, shell.Close!.LastAction);

            using LinuxDesktopShell noTray = Start("no-tray", ["--autostart"], out _, keepAlive: false);
            // Without keepAlive, the window shows even on an autostart launch, and closing it does
            // not keep it alive in the tray.
            Assert.True(noTray.ShowWindowAtStart);
            window = Attach(noTray);
            window.Close();
            Assert.False(window.IsVisible);
        }

        [AvaloniaFact]
        public void AddedItemRaisesChildrenChangedOnTheListPeer()
        {
            // With the hook installed, adding an item to the list must raise ChildrenChanged on
            // the ListBox peer.
            AtSpiItemsRefresh.Install();
            ObservableCollection<string> items = ["a"];
            ListBox list = new ListBox { ItemsSource = items };
            new Window { Content = list }.Show();
            AutomationPeer peer = ControlAutomationPeer.CreatePeerForElement(list);
            int changed = 0;
            peer.ChildrenChanged += (_, _) => changed++;
            items.Add("b");
            Assert.NotEqual(0, changed);
        }

        [AvaloniaFact]
        public async Task NotificationsGoToTheBusAndActivationsComeBack()
        {
            using LinuxDesktopShell shell = Start("notify", [], out _);
            Attach(shell);
            List<string> activated = [];
            shell.Notifications.Activated += activated.Add;
            AppNotification first = new AppNotification { Title = "T", Body = "B", CollapseKey = "k", Silent = true, ExpiresIn = TimeSpan.FromSeconds(2) };
            await shell.Notifications.PostAsync(first);
            await shell.Notifications.PostAsync(new AppNotification { Data = new Dictionary<string, string> { ["eventId"] = "e2" }, Title = "T", CollapseKey = "k" });
            // The second post reuses id 1 through key "k", and has no hints and a timeout of -1.
            Assert.Equal(["App|0|/bin/app|T|B|default,|[suppress-sound, True]|2000", "App|1|/bin/app|T||default,||-1"], _sent);

            _actionInvoked!((2, "default"));
            // Id 9 was never posted, so it is ignored like another app's notification.
            _actionInvoked!((9, "default"));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(["e2"], activated);

            _fail = true;
            // The throwing bus does not fail PostAsync: the shell logs a single warning under
            // "notifications".
            await shell.Notifications.PostAsync(first);
            Assert.Equal(["notifications"], _warnings);
        }
    }
}
