/*
 * The notification-area icon. Its menu opens the dashboard, refreshes, jumps to the Process
 * Explorer, toggles the Resource Pet (ticked while the pet is visible) and exits; a double-click
 * opens the dashboard. Update puts the latest figures in the tooltip.
 */
using System.Windows.Forms;
namespace ProcessForgeUltimate;

public sealed class TrayIconService : IDisposable
{
    readonly NotifyIcon icon;
    public TrayIconService(Action open, Action scan, Action explorer, Action togglePet, Func<bool> petVisible, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open ProcessForge", null, (_, _) => open());
        menu.Items.Add("Refresh now", null, (_, _) => scan());
        // The explorer page lives in the dashboard, so the window is opened first.
        menu.Items.Add("Process Explorer", null, (_, _) => { open(); explorer(); });
        var pet = new ToolStripMenuItem("Resource Pet", null, (_, _) => togglePet()); menu.Items.Add(pet);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        menu.Opening += (_, _) => pet.Checked = petVisible();
        icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "ProcessForge Ultimate", ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => open();
    }
    public void Update(ProcessSnapshot s)
    {
        var mem = s.TotalMemory == 0 ? 0 : s.UsedMemory * 100.0 / s.TotalMemory;
        icon.Text = $"ProcessForge • {s.Processes.Count} processes • {s.TotalCpu:0}% CPU • {mem:0}% RAM";
    }
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}
