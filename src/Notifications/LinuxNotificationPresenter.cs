/*
 * Posts notifications to the freedesktop notification server over D-Bus and turns clicks back into
 * eventIds. ShowAsync creates the proxy and the ActionInvoked subscription on first use, then
 * calls Notify. It passes the id last returned for the same collapse key, so the server replaces
 * that notification rather than adding another. Each returned id is recorded against the
 * notification's eventId. OnActionInvoked looks the id up and raises Activated. Dispose ends the
 * subscription only if it was set up successfully.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Platform.Notifications;
using Tmds.DBus;

namespace Garvora.Platform.Linux.Notifications
{
    /// <summary>The freedesktop notification server, as far as the presenter calls it.</summary>
    [DBusInterface("org.freedesktop.Notifications")]
    public interface INotificationBus : IDBusObject
    {
        /// <summary>
        /// Per the freedesktop spec, a replacesId of 0 asks for a new notification and an
        /// expireTimeout of -1 leaves expiry to the server.
        /// </summary>
        Task<uint> NotifyAsync(string appName, uint replacesId, string appIcon, string summary, string body,
            string[] actions, IDictionary<string, object> hints, int expireTimeout);

        Task<IDisposable> WatchActionInvokedAsync(Action<(uint id, string actionKey)> handler, Action<Exception>? onError = null);
    }

    /// <summary>An opened notification; Launch is its eventId.</summary>
    public sealed record NotificationActivation(string Launch);

    /// <summary>
    /// Shows notifications through the session's notification server and reports those opened.
    /// </summary>
    public sealed class LinuxNotificationPresenter : INotificationPresenter, IDisposable
    {
        private readonly string _appName;
        private readonly string _appIcon;
        private readonly ICoreLog _log;
        // ActionInvoked comes in on the bus's thread.
        private readonly ConcurrentDictionary<string, uint> _idByCollapseKey = [];
        /// <summary>
        /// Maps server ids to eventIds, for notifications that carried one.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> _eventIdById = [];
        /// <summary>
        /// Null until the first ShowAsync unless a bus is passed in, as the tests do.
        /// </summary>
        private INotificationBus? _bus;
        private Task<IDisposable>? _watch;

        public LinuxNotificationPresenter(string appName, string appIcon, INotificationBus? bus = null, ICoreLog? log = null)
        {
            _appName = appName;
            _appIcon = appIcon;
            _bus = bus;
            _log = log ?? NullCoreLog.Instance;
        }

        public event Action<NotificationActivation>? Activated;

        public async Task ShowAsync(AppNotification notification)
        {
            // Made on first use, so that a process without a session bus still starts.
            _bus ??= Connection.Session.CreateProxy<INotificationBus>("org.freedesktop.Notifications", "/org/freedesktop/Notifications");
            _watch ??= _bus.WatchActionInvokedAsync(OnActionInvoked, ex => _log.Warn("notifications", "подписка на действия уведомлений", ex));
            // Waiting here means the signal subscription is in place before any notification from
            // this presenter can be clicked.
            await _watch;
            Dictionary<string, object> hints = notification.Silent ? new() { ["suppress-sound"] = true } : [];
            // A null key looks up "", which is stored only for an empty CollapseKey, so in
            // practice replacesId is 0.
            string collapseKey = notification.CollapseKey ?? "";
            // ExpiresIn of 2 seconds gives 2000, and no value gives -1.
            int expireTimeout = notification.ExpiresIn is TimeSpan expires ? (int)expires.TotalMilliseconds : -1;
            // The action pair is the key "default" with an empty label, so clicking the body sends
            // ActionInvoked with "default".
            uint id = await _bus.NotifyAsync(_appName, _idByCollapseKey.GetValueOrDefault(collapseKey), _appIcon,
                notification.Title ?? "", notification.Body ?? "", ["default", ""], hints, expireTimeout);
            // Example: a second post with key "k", after the first got id 1, sends replacesId 1.
            if (notification.CollapseKey != null)
            {
                _idByCollapseKey[collapseKey] = id;
            }

            // Only notifications whose Data holds an eventId can later raise Activated.
            if (notification.Data.TryGetValue("eventId", out string? eventId))
            {
                _eventIdById[id] = eventId;
            }
        }

        /// <summary>
        /// The action key is ignored, so any action on a known id reports the same eventId.
        /// </summary>
        private void OnActionInvoked((uint id, string actionKey) action)
        {
            // Other apps' notifications come through the same signal.
            if (_eventIdById.TryGetValue(action.id, out string? eventId))
            {
                Activated?.Invoke(new NotificationActivation(eventId));
            }
        }

        public void Dispose()
        {
            if (_watch is { IsCompletedSuccessfully: true })
            {
                _watch.Result.Dispose();
            }
        }
    }
}
