using System;
using System.IO;

namespace Garvora.Platform.Linux
{
    /// <summary>The app's runtime folder, which holds the single-instance lock and socket.</summary>
    public sealed record LinuxAppLayout(string RuntimeDir);

    /// <summary>
    /// The app's folders: $XDG_RUNTIME_DIR/app, else temp/app-user, created when missing.
    /// </summary>
    public static class LinuxAppPaths
    {
        public static LinuxAppLayout For(string app)
        {
            string? runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            string dir = string.IsNullOrEmpty(runtime) ? Path.Combine(Path.GetTempPath(), app + "-" + Environment.UserName) : Path.Combine(runtime, app);
            Directory.CreateDirectory(dir);
            return new LinuxAppLayout(dir);
        }
    }
}
