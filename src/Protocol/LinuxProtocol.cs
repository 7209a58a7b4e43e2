using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Platform.Linux.Protocol
{
    /// <summary>
    /// What one launch asks for: started at login, notifications opened, URIs of the app's schemes.
    /// </summary>
    public sealed record LaunchRequest(bool FromAutostart, IReadOnlyList<string> Notifications, IReadOnlyList<Uri> Uris);

    /// <summary>Reads a launch's argv; arguments it does not know are ignored.</summary>
    public sealed class LinuxProtocol
    {
        public const string AutostartArg = "--autostart";

        private const string NotificationArg = "--notification";

        private readonly IReadOnlyList<string> _schemes;

        public LinuxProtocol(string surface, IReadOnlyList<string> schemes)
        {
            // Parsing does not depend on the surface.
            _schemes = schemes;
        }

        public LaunchRequest Parse(string[] args)
        {
            bool autostart = false;
            List<string> notifications = [];
            List<Uri> uris = [];
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == AutostartArg)
                {
                    autostart = true;
                }
                else if (args[i] == NotificationArg && i + 1 < args.Length)
                {
                    notifications.Add(args[++i]);
                }
                else if (args[i].StartsWith(NotificationArg + "=", StringComparison.Ordinal))
                {
                    notifications.Add(args[i][(NotificationArg.Length + 1)..]);
                }
                else if (Uri.TryCreate(args[i], UriKind.Absolute, out Uri? uri) && _schemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
                {
                    uris.Add(uri);
                }
            }

            return new LaunchRequest(autostart, notifications, uris);
        }
    }
}
