using System;
using Avalonia.Controls;
using Garvora.Platform.Linux.Tray;

namespace Garvora.Platform.Linux.Desktop.Tray
{
    /// <summary>
    /// Close-to-tray for the single window: <c>Quit()</c> and application or OS shutdown
    /// bypass it; Closing goes through <see cref="TrayHost.Decide"/> and either cancels and hides
    /// or minimizes the window, or lets the close through.
    /// </summary>
    public sealed class CloseToTray
    {
        private readonly Window _window;
        private readonly Func<TrayHostState> _host;
        private readonly bool _keepAlive;

        public CloseToTray(Window window, Func<TrayHostState> host, bool keepAlive = true)
        {
            _window = window;
            _host = host;
            _keepAlive = keepAlive;
            window.Closing += OnClosing;
        }

        public bool Quitting { get; private set; }

        public CloseAction? LastAction { get; private set; }

        /// <summary>Raised whenever the window is hidden or minimized instead of closed.</summary>
        public event Action<CloseAction>? Concealed;

        public void Quit()
        {
            // Set before Close so OnClosing sees it. It is never reset, so after Quit every later
            // close goes through.
            Quitting = true;
            _window.Close();
        }

        public void Restore()
        {
            if (!_window.IsVisible)
            {
                _window.Show();
            }

            // Only a minimized window returns to Normal; a maximized one stays maximized.
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Activate();
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // A logout or app shutdown must never be cancelled by hiding the window.
            bool shutdown = e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
            CloseAction action = TrayHost.Decide(Quitting || shutdown, _keepAlive, _host());
            // Recorded even when the close goes through.
            LastAction = action;
            // Any other action leaves e.Cancel untouched, so the window closes.
            switch (action)
            {
                case CloseAction.Hide:
                    e.Cancel = true;
                    _window.Hide();
                    Concealed?.Invoke(action);
                    break;
                case CloseAction.Minimize:
                    e.Cancel = true;
                    _window.WindowState = WindowState.Minimized;
                    Concealed?.Invoke(action);
                    break;
            }
        }
    }
}
