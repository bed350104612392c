/*
 * Shows a notification-area icon whose menu and double-click forward to caller-supplied open,
 * toggle and exit callbacks. It reflects the connection state in the toggle item's text and in the
 * tooltip. Callers update it through SetConnected and ShowInfo, which both do nothing after
 * Dispose.
 */
using WinForms = System.Windows.Forms;
using System.Drawing;

namespace Melbera.Windows.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _toggleItem;
    private readonly Icon _brandIcon;
    private bool _disposed;

    public TrayIconService(Action open, Action toggle, Action exit, bool visible = true)
    {
        _toggleItem = new WinForms.ToolStripMenuItem("Подключить");
        _toggleItem.Click += (_, _) => toggle();
        var openItem = new WinForms.ToolStripMenuItem("Открыть MELBERA");
        openItem.Click += (_, _) => open();
        var exitItem = new WinForms.ToolStripMenuItem("Выход");
        exitItem.Click += (_, _) => exit();
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(openItem); menu.Items.Add(_toggleItem);
        menu.Items.Add(new WinForms.ToolStripSeparator()); menu.Items.Add(exitItem);

        var executablePath = Environment.ProcessPath;
        // Clones either the executable's associated icon or, if none is available, the stock
        // application icon, so that _brandIcon is owned here and freed in Dispose. The extracted
        // original is released by the using declaration.
        using var executableIcon = string.IsNullOrWhiteSpace(executablePath)
            ? null : Icon.ExtractAssociatedIcon(executablePath);
        _brandIcon = executableIcon is null
            ? (Icon)SystemIcons.Application.Clone()
            : (Icon)executableIcon.Clone();

        _icon = new WinForms.NotifyIcon
        {
            Text = "MELBERA · не подключено",
            Icon = _brandIcon,
            ContextMenuStrip = menu,
            Visible = visible,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public void SetConnected(bool connected)
    {
        if (_disposed) return;
        _toggleItem.Text = connected ? "Отключить" : "Подключить";
        _icon.Text = connected ? "MELBERA · подключено" : "MELBERA · не подключено";
    }

    public void ShowInfo(string message)
    {
        if (_disposed) return;
        // The balloon timeout is 2500 milliseconds.
        _icon.ShowBalloonTip(2500, "MELBERA", message, WinForms.ToolTipIcon.None);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hiding first removes the icon from the notification area before it is disposed.
        _icon.Visible = false;
        _icon.Dispose();
        _brandIcon.Dispose();
    }
}
