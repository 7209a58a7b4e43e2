using System.Reflection;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Garvora.Platform.Linux.Desktop.Accessibility
{
    /// <summary>
    /// Items controls' automation peers miss item changes, which AT-SPI screen readers then miss too.
    /// </summary>
    public static class AtSpiItemsRefresh
    {
        // Protected on the peer.
        private static readonly MethodInfo InvalidateChildren = typeof(ControlAutomationPeer).GetMethod("InvalidateChildren", BindingFlags.Instance | BindingFlags.NonPublic)!;

        private static bool _installed;

        /// <summary>Once per process; later calls do nothing.</summary>
        public static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
            ItemsControl.ItemCountProperty.Changed.AddClassHandler<ItemsControl>((control, _) =>
            {
                // Only a peer that exists: nobody listens to one made here.
                if (ControlAutomationPeer.FromElement(control) is ControlAutomationPeer peer)
                {
                    InvalidateChildren.Invoke(peer, null);
                }
            });
        }
    }
}
