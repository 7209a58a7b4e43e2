using System;

namespace Garvora.Core.Support
{
    /// <summary>The app's log: an area such as "tray", then the message.</summary>
    public interface ICoreLog
    {
        void Info(string area, string message);

        void Warn(string area, string message, Exception? ex = null);
    }

    /// <summary>Drops everything; the log when the caller gives none.</summary>
    public sealed class NullCoreLog : ICoreLog
    {
        public static readonly NullCoreLog Instance = new NullCoreLog();

        public void Info(string area, string message)
        {
        }

        public void Warn(string area, string message, Exception? ex = null)
        {
        }
    }
}
