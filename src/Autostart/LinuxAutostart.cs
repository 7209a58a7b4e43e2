/*
 * Turns start at login on and off by writing or deleting a .desktop entry in the autostart folder
 * under XDG_CONFIG_HOME, or under ~/.config when that variable is unset or empty. The entry's Exec
 * line runs the binary with LinuxProtocol.AutostartArg, and IsEnabled only checks whether the file
 * exists.
 */
using System;
using System.IO;
using Garvora.Platform.Linux.Protocol;

namespace Garvora.Platform.Linux.Autostart
{
    /// <summary>
    /// Start at login through an XDG autostart entry, whose presence is the state. IO errors
    /// propagate.
    /// </summary>
    public sealed class LinuxAutostart
    {
        private readonly string _entry;
        private readonly string _text;

        private LinuxAutostart(string app, string binary, string displayName)
        {
            string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config))
            {
                config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }

            _entry = Path.Combine(config, "autostart", app + ".desktop");
            // For app "menu", binary "/bin/app" and name "App", the tests read back Exec=/bin/app
            // --autostart.
            _text = $"[Desktop Entry]\nType=Application\nName={displayName}\nExec={binary} {LinuxProtocol.AutostartArg}\n";
        }

        public static LinuxAutostart For(string app, string binary, string displayName) => new LinuxAutostart(app, binary, displayName);

        public bool IsEnabled => File.Exists(_entry);

        public void Set(bool enabled)
        {
            if (!enabled)
            {
                File.Delete(_entry);
                return;
            }

            // The autostart folder may not exist yet. If a file occupies that path, this call
            // throws to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(_entry)!);
            File.WriteAllText(_entry, _text);
        }
    }
}
