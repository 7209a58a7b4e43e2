using System;

namespace Garvora.Platform.Linux.Desktop.Tray
{
    /// <summary>
    /// An item of the tray menu.
    /// </summary>
    public sealed record TrayItem(string Id, string Label, Action OnClick)
    {
        /// <summary>
        /// Items default to visible and enabled. The shell finds its own items by Id, as with
        /// "tray-autostart".
        /// </summary>
        public bool Visible { get; init; } = true;

        public bool Enabled { get; init; } = true;

        /// <summary>null — a normal item; otherwise a checkbox item with this state.</summary>
        public bool? Checked { get; init; }
    }
}
