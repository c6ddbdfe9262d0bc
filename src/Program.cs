/*
 * Runs the program either as a scriptable console tool or as a WPF desktop app, and provides the
 * on-screen overlay. App.OnStartup decides the path: it may first relaunch elevated, then hands
 * command-line requests to CliHost.RunAsync, which writes JSON and returns the exit code.
 * Otherwise it shows the splash and then the main window. CliHost parses arguments statelessly
 * through Opt and Pid, and sends every scan or process action to one ProcessEngine per run.
 * ForgeOsdWindow is a passive overlay that redraws its two text lines whenever Update is given a
 * fresh ProcessSnapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;

namespace ProcessForgeUltimate;

/// <summary>
/// UI-free command surface for ProcessForge Ultimate. It reuses the same engine as the windows
/// but never creates a window, pet, tray icon or OSD.
/// </summary>
public static class CliHost
{
    /// <summary>
    /// The caller passes uint.MaxValue, which Win32 treats as "attach to the parent process's
    /// console", so output from a GUI-subsystem executable appears in the terminal that launched
    /// it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(uint id);
    private static readonly string[] Commands = {"help", "status", "list", "connections", "inspect", "modules", "close", "kill", "kill-tree", "suspend", "resume", "priority", "affinity", "snapshot", "compare", "history", "monitor"};
    /// <summary>
    /// Any argument that names a command counts as a request, even without --cli, so "ProcessForge
    /// Ultimate.exe list" skips the GUI entirely.
    /// </summary>
    public static bool IsRequest(string[] a) => a.Contains("--cli") || a.Contains("--service") || a.Contains("--help") || a.Any(x => Commands.Contains(x, StringComparer.OrdinalIgnoreCase));
    public static async System.Threading.Tasks.Task<int> RunAsync(string[] raw)
    {
        AttachConsole(uint.MaxValue);
        var a = raw.Where(x => x != "--cli").ToArray();
        // --service always forces "monitor"; otherwise the first argument that matches a command
        // wins, and anything else falls back to help. Example: ["kill","--pid","12","--yes"]
        // selects "kill".
        var command = (a.Contains("--service") ? "monitor" : a.FirstOrDefault(x => Commands.Contains(x, StringComparer.OrdinalIgnoreCase))?.ToLowerInvariant() ?? "help");
        var quiet = a.Contains("--quiet"); var yes = a.Contains("--yes"); var engine = new ProcessEngine();
        try
        {
            // Only these six commands short-circuit here: the PID is still parsed, so a missing
            // --pid exits with 1, but the engine is never called.
            if (a.Contains("--dry-run") && new[] { "kill", "kill-tree", "suspend", "resume", "priority", "affinity" }.Contains(command))
            {
                var pid = Pid(a);
                if (!quiet) Console.WriteLine(JsonSerializer.Serialize(new { success = true, dryRun = true, action = command, pid, detail = command == "priority" ? Opt(a, "--value") : command == "affinity" ? Opt(a, "--mask") : null, note = "No process state changed." }, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            bool ok = true; object result;
            switch (command)
            {
                case "status": result = Summary(await engine.ScanAsync()); break;
                case "list": result = (await engine.ScanAsync()).Processes; break;
                case "connections": result = (await engine.ScanAsync()).Connections; break;
                case "inspect": result = engine.Evidence(Pid(a)); break;
                case "modules": result = engine.Modules(Pid(a)); break;
                case "close": result = await engine.Close(Pid(a)); break;
                // Without --yes, the tuple expression sets ok to false, so the exit code is 1, and
                // the tuple itself becomes the printed result.
                case "kill": result = yes ? await engine.Kill(Pid(a), false) : ((ok = false), new { ok = false, message = "Add --yes to terminate." }); break;
                case "kill-tree": result = yes ? await engine.Kill(Pid(a), true) : ((ok = false), new { ok = false, message = "Add --yes to terminate a tree." }); break;
                case "suspend": result = yes ? await engine.Suspend(Pid(a), false) : ((ok = false), new { ok = false, message = "Add --yes to suspend." }); break;
                case "resume": result = yes ? await engine.Suspend(Pid(a), true) : ((ok = false), new { ok = false, message = "Add --yes to resume." }); break;
                case "priority": result = yes ? engine.Priority(Pid(a), Opt(a, "--value") ?? Throw("--value required")) : ((ok = false), new { ok = false, message = "Add --yes to change priority." }); break;
                // "--mask 0xF" becomes "F" and parses in base 16 to 15. A bare "F" gives the same
                // value.
                case "affinity": result = yes ? engine.Affinity(Pid(a), Convert.ToInt64((Opt(a, "--mask") ?? Throw("--mask required")).Replace("0x", ""), 16)) : ((ok = false), new { ok = false, message = "Add --yes to change affinity." }); break;
                case "snapshot": result = await Export(engine, Opt(a, "--output") ?? "ProcessForge-snapshot.json"); break;
                // The previous snapshot comes from SettingsStore and is compared against a live
                // scan.
                case "compare": var old = SettingsStore.LoadSnapshot(); var now = await engine.ScanAsync(); result = Compare(old, now); break;
                case "history": result = SettingsStore.LoadEvents(); break;
                case "monitor": result = await Monitor(engine, a); break;
                default: result = Help(); break;
            }
            // When an engine call yields a (bool, string) tuple, its flag folds into the exit
            // code. IncludeFields on the next line is what makes tuple Item1/Item2 appear in the
            // JSON, because ValueTuple exposes fields rather than properties.
            if (result is ValueTuple<bool, string> outcome) ok &= outcome.Item1;
            if (!quiet) Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
            return ok ? 0 : 1;
        }
        catch (Exception ex) { if (!quiet) Console.Error.WriteLine("ERROR: " + ex.Message); return 1; }
    }
    private static object Help() => new { application = "ProcessForge Ultimate", usage = "ProcessForge Ultimate.exe --cli COMMAND [options]", commands = Commands, examples = new[] { "status", "list", "connections", "inspect --pid 1234", "modules --pid 1234", "close --pid 1234", "kill-tree --pid 1234 --dry-run", "kill-tree --pid 1234 --yes", "priority --pid 1234 --value High --yes", "affinity --pid 1234 --mask 0xF --yes", "snapshot --output processes.json", "monitor --interval 5 --once" }, safety = "Destructive or state-changing commands require --yes. Critical processes and ProcessForge itself are blocked. CLI/service creates no GUI, tray, OSD or pet." };
    private static object Summary(ProcessSnapshot s) => new { s.At, processes = s.Processes.Count, cpu = s.TotalCpu, memoryUsed = s.UsedMemory, memoryTotal = s.TotalMemory, connections = s.Connections.Count, responding = s.Responding, s.Error };
    /// <summary>
    /// Opt returns null when the flag or its value is absent, so TryParse fails and the
    /// ArgumentException reaches RunAsync's catch.
    /// </summary>
    private static int Pid(string[] a) => int.TryParse(Opt(a, "--pid"), out var p) ? p : throw new ArgumentException("--pid required");
    /// <summary>
    /// A relative output path resolves against the current directory, and the target folder is
    /// created before the scan is written.
    /// </summary>
    private static async System.Threading.Tasks.Task<object> Export(ProcessEngine e, string path) { var full = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); var s = await e.ScanAsync(); await File.WriteAllTextAsync(full, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true })); return new { success = true, path = full }; }
    /// <summary>
    /// A missing saved snapshot becomes an empty one, so every current process is reported as
    /// started. "exited" lists only PIDs, because the old process records are not kept.
    /// </summary>
    private static object Compare(ProcessSnapshot? old, ProcessSnapshot now) { old ??= new(); var o = old.Processes.Select(x => x.Pid).ToHashSet(); var n = now.Processes.Select(x => x.Pid).ToHashSet(); return new { old = old.Processes.Count, current = now.Processes.Count, started = now.Processes.Where(x => !o.Contains(x.Pid)), exited = o.Except(n) }; }
    /// <summary>
    /// The interval is clamped to 1–3600 seconds and defaults to 5: "--interval 0" gives 1 and
    /// "--interval abc" gives 5. Without --once the loop never ends, overwriting
    /// service-status.json each round, so the returned object is only reached with --once.
    /// </summary>
    private static async System.Threading.Tasks.Task<object> Monitor(ProcessEngine e, string[] a) { var sec = int.TryParse(Opt(a, "--interval"), out var v) ? Math.Clamp(v, 1, 3600) : 5; var once = a.Contains("--once"); while (true) { var s = await e.ScanAsync(); Directory.CreateDirectory(SettingsStore.DataDirectory); await File.WriteAllTextAsync(Path.Combine(SettingsStore.DataDirectory, "service-status.json"), JsonSerializer.Serialize(Summary(s), new JsonSerializerOptions { WriteIndented = true })); if (once) break; await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(sec)); } return new { success = true, once, interval = sec }; }
    /// <summary>
    /// Flag names match case-insensitively, and the value must be the next argument and must not
    /// begin with "--". So "--pid --yes" yields null, while "-5" is accepted as a value.
    /// </summary>
    private static string? Opt(string[] a, string n) { var i = Array.FindIndex(a, x => x.Equals(n, StringComparison.OrdinalIgnoreCase)); return i is >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("--") ? a[i + 1] : null; }
    private static string Throw(string s) => throw new ArgumentException(s);
}

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        // With OnExplicitShutdown, closing the splash does not end the app before the main window
        // exists. Every exit path must therefore call Shutdown.
        base.OnStartup(e); ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var cli = CliHost.IsRequest(e.Args);
        // Relaunch elevated only when the user chose to always run as administrator.
        if (!cli && SettingsStore.Load().AlwaysAdmin && !Environment.IsPrivilegedProcess)
        {
            try
            {
                // Arguments containing whitespace are re-quoted, with inner quotes escaped, so a
                // value such as C:\My Files\out.json reaches the elevated copy as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", Arguments = string.Join(" ", e.Args.Select(s => s.Any(char.IsWhiteSpace) ? "\"" + s.Replace("\"", "\\\"") + "\"" : s)) });
                // The unelevated instance exits once the elevated one has started, so only one
                // copy keeps running.
                Shutdown();
                return;
            }
            catch { /* if consent cancelled, continue with reduced permissions */ }
        }
        if (cli)
        {
            // The integer from RunAsync becomes the process exit code.
            Shutdown(await CliHost.RunAsync(e.Args));
            return;
        }

        // A --startup launch skips the splash. The main window is shown and then immediately
        // hidden, and OnExplicitShutdown keeps the app alive with no visible window.
        if (!e.Args.Contains("--startup"))
        {
            var splash = new SplashWindow();
            await splash.RunAsync();
        }

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        if (e.Args.Contains("--startup"))
        {
            main.Hide();
        }
    }
}

/// <summary>Small non-interactive overlay.</summary>
public sealed class ForgeOsdWindow : Window
{
    private readonly System.Windows.Controls.TextBlock title, detail;
    public ForgeOsdWindow()
    {
        title = new System.Windows.Controls.TextBlock { FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 226, 230)) };
        detail = new System.Windows.Controls.TextBlock { Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
        // AllowsTransparency requires WindowStyle.None in WPF. ShowActivated and IsHitTestVisible
        // set to false keep the overlay from taking focus or clicks.
        Width = 720; Height = 78; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = false; IsHitTestVisible = false;
        var border = new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 8, 14, 24)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 226, 230)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 11, 18, 11), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(45, 226, 230), BlurRadius = 18, Opacity = .3 } };
        var panel = new System.Windows.Controls.StackPanel(); panel.Children.Add(title); panel.Children.Add(detail); border.Child = panel; Content = border;
        // The overlay is centred horizontally near the top of the work area. For a 1920-wide area
        // starting at 0, Left = (1920 − 720) / 2 = 600.
        var p = SystemParameters.WorkArea; Left = p.Left + (p.Width - Width) / 2; Top = p.Top + 24;
    }
    public void Update(ProcessSnapshot s)
    {
        // The zero check avoids dividing by zero. For example, 8 GB used of 16 GB gives 50.
        var mem = s.TotalMemory == 0 ? 0 : s.UsedMemory * 100.0 / s.TotalMemory;
        // An empty process list gives null here, so the line shows "N/A" and the CPU text
        // interpolates as empty.
        var top = s.Processes.OrderByDescending(x => x.CpuPercent).FirstOrDefault();
        title.Text = $"PROCESSFORGE • {s.Processes.Count} PROCESSES • {s.TotalCpu:0}% CPU • {mem:0}% RAM";
        detail.Text = $"{s.Connections.Count} connections • {s.Responding} responding • top CPU: {top?.Name ?? "N/A"} {top?.CpuText}";
    }
}
