using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications
{
    /// <summary>
    /// One notification; Data["eventId"] names what it points at, and a later one with the same
    /// CollapseKey replaces it.
    /// </summary>
    public sealed record AppNotification
    {
        public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();

        public string? Title { get; init; }

        public string? Body { get; init; }

        public string? CollapseKey { get; init; }

        public bool Silent { get; init; }

        public TimeSpan? ExpiresIn { get; init; }
    }

    /// <summary>Shows notifications on one platform.</summary>
    public interface INotificationPresenter
    {
        Task ShowAsync(AppNotification notification);
    }

    /// <summary>The app's push installations, filled by the caller.</summary>
    public sealed class PushInstallations
    {
    }

    /// <summary>Posts the app's notifications and reports the ones the user opens.</summary>
    public sealed class NotificationCenter
    {
        private readonly INotificationPresenter _presenter;
        private readonly ICoreLog _log;

        public NotificationCenter(string surface, INotificationPresenter presenter, PushInstallations? installations, ICoreLog? log = null)
        {
            // The surface and the installations are push delivery's.
            _presenter = presenter;
            _log = log ?? NullCoreLog.Instance;
        }

        /// <summary>Raised with the eventId of each opened notification.</summary>
        public event Action<string>? Activated;

        /// <summary>Never throws: callers drop the task.</summary>
        public async Task PostAsync(AppNotification notification)
        {
            try
            {
                await _presenter.ShowAsync(notification);
            }
            catch (Exception ex)
            {
                _log.Warn("notifications", "показ уведомления", ex);
            }
        }

        public void Activate(string eventId) => Activated?.Invoke(eventId);
    }
}
