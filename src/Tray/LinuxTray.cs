using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Garvora.Platform.Linux.Desktop.Tray;
using Tmds.DBus;

namespace Garvora.Platform.Linux.Tray
{
    /// <summary>Whether the session has a tray host; Unknown until the tray's probe answers.</summary>
    public enum TrayHostState
    {
        Unknown,
        Available,
        Unavailable,
    }

    /// <summary>What closing the window does.</summary>
    public enum CloseAction
    {
        Close,
        Hide,
        Minimize,
    }

    /// <summary>The close-to-tray rule.</summary>
    public static class TrayHost
    {
        // Without a tray host the window must not vanish without a trace.
        public static CloseAction Decide(bool quitting, bool keepAlive, TrayHostState host) =>
            quitting || !keepAlive ? CloseAction.Close
            : host == TrayHostState.Available ? CloseAction.Hide : CloseAction.Minimize;
    }

    /// <summary>The app's tray icon with its menu, and the watch on the session's tray host.</summary>
    public sealed class LinuxTray : IDisposable
    {
        private readonly Application _app;
        private readonly Dictionary<string, NativeMenuItem> _items = [];
        private IDisposable? _watch;

        public LinuxTray(Application app, Bitmap icon, string toolTip, IEnumerable<TrayItem> items, Action onActivate)
        {
            _app = app;
            NativeMenu menu = [];
            foreach (TrayItem item in items)
            {
                NativeMenuItem entry = new NativeMenuItem(item.Label)
                {
                    IsVisible = item.Visible,
                    IsEnabled = item.Enabled,
                    ToggleType = item.Checked == null ? MenuItemToggleType.None : MenuItemToggleType.CheckBox,
                    IsChecked = item.Checked == true,
                };
                entry.Click += (_, _) => item.OnClick();
                menu.Add(entry);
                _items[item.Id] = entry;
            }

            TrayIcon trayIcon = new TrayIcon { Icon = new WindowIcon(icon), ToolTipText = toolTip, Menu = menu };
            trayIcon.Clicked += (_, _) => onActivate();
            TrayIcon.SetIcons(app, [trayIcon]);
        }

        public TrayHostState Host { get; private set; }

        /// <summary>null keeps that field.</summary>
        public void SetItem(string id, string? label, bool? enabled, bool? isChecked)
        {
            NativeMenuItem entry = _items[id];
            entry.Header = label ?? entry.Header;
            entry.IsEnabled = enabled ?? entry.IsEnabled;
            entry.IsChecked = isChecked ?? entry.IsChecked;
        }

        /// <summary>Asks the session bus for the tray host, then keeps Host following its owner.</summary>
        public async Task<TrayHostState> ProbeAsync()
        {
            try
            {
                _watch = await Connection.Session.ResolveServiceOwnerAsync(
                    "org.kde.StatusNotifierWatcher",
                    e => Host = e.NewOwner == null ? TrayHostState.Unavailable : TrayHostState.Available);
            }
            catch (Exception)
            {
                // No session bus: nothing can host the icon.
            }

            // The watch reports a current owner before it returns.
            if (Host == TrayHostState.Unknown)
            {
                Host = TrayHostState.Unavailable;
            }

            return Host;
        }

        public void Dispose()
        {
            _watch?.Dispose();
            TrayIcon.SetIcons(_app, []);
        }
    }
}
