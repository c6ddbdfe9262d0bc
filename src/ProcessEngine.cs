/*
 * Gathers process data and carries out process actions. A scan first runs PowerShell and netstat
 * to collect parent, command-line and connection data. It then walks every running process and
 * reads each metric separately, so a denied property leaves the others intact, and it keeps
 * per-process CPU samples between scans to derive usage. Each action method looks up the process
 * by id, refuses protected ones, applies the change and records an event through SettingsStore.
 * External commands all go through Run, which bounds them with timeouts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ProcessForgeUltimate;

public sealed class ProcessEngine
{
    /// <summary>
    /// Holds the last CPU time and sample moment for each pid, kept across scans so each scan
    /// measures usage since the previous one.
    /// </summary>
    readonly Dictionary<int, (TimeSpan cpu, DateTime at)> prior = [];
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus x);
    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(nint h);
    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(nint h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessIoCounters(nint h, out IoCounters x);
    public event Action<string>? Log;
    /// <summary>
    /// Prefixes each log line with the local time and two spaces, then raises Log.
    /// </summary>
    void Note(string s) => Log?.Invoke($"{DateTime.Now:HH:mm:ss}  {s}");

    /// <summary>
    /// Never throws: any failure, including cancellation, becomes the message in the snapshot's
    /// Error, and any rows built before the failure are kept.
    /// </summary>
    public async Task<ProcessSnapshot> ScanAsync(CancellationToken ct = default)
    {
        var snap = new ProcessSnapshot();
        try
        {
            var meta = await Meta(ct);
            var conns = await Connections(ct);
            snap.Connections = conns;
            // Counts connections per pid so each row can carry its total; a pid with no
            // connections gets 0 below.
            var connCount = conns.GroupBy(x => x.Pid).ToDictionary(x => x.Key, x => x.Count());
            var now = DateTime.Now;
            foreach (var p in Process.GetProcesses())
            {
                using var process = p;
                ct.ThrowIfCancellationRequested();
                try
                {
                    int pid = p.Id; string name = p.ProcessName; string path = ""; meta.TryGetValue(pid, out var m);
                    // A read that fails, as it can for processes the current user cannot open,
                    // falls back to a zero or empty value.
                    var cpu = TimeSpan.Zero; try { cpu = p.TotalProcessorTime; } catch { }
                    // CPU share is the CPU time used since the previous sample, divided by elapsed
                    // wall time and by processor count: 500 ms over 1000 ms on 4 processors gives
                    // 12.5%. A pid seen for the first time shows 0, and the result is clamped to
                    // 0..100.
                    double percent = prior.TryGetValue(pid, out var prev)
                        ? Math.Clamp((cpu - prev.cpu).TotalMilliseconds / Math.Max(1, (now - prev.at).TotalMilliseconds) / Environment.ProcessorCount * 100, 0, 100) : 0;
                    prior[pid] = (cpu, now);
                    long ws = 0, priv = 0, io = 0, ioW = 0; int threads = 0, handles = 0; bool responding = true;
                    try { ws = p.WorkingSet64; } catch { }
                    try { priv = p.PrivateMemorySize64; } catch { }
                    try { threads = p.Threads.Count; } catch { }
                    try { handles = p.HandleCount; } catch { }
                    try { responding = p.Responding; } catch { }
                    try { path = p.MainModule?.FileName ?? ""; } catch { }
                    // These are cumulative bytes read and written since the process started, not a
                    // rate.
                    try { if (GetProcessIoCounters(p.Handle, out var x)) { io = (long)x.ReadTransferCount; ioW = (long)x.WriteTransferCount; } } catch { }
                    snap.Processes.Add(new(pid, m?.Parent ?? 0, name, path, m?.Command ?? "", m?.User ?? "", percent, ws, priv, io, ioW, threads, handles, connCount.GetValueOrDefault(pid), responding, Protected(pid, name, path)));
                }
                catch { }
            }
            // Busiest processes come first; ties on CPU, such as every 0 on the first scan, are
            // ordered by working set.
            snap.Processes = snap.Processes.OrderByDescending(x => x.CpuPercent).ThenByDescending(x => x.WorkingSet).ToList();
            // GlobalMemoryStatusEx needs Length set to the struct size before the call.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref status)) { snap.TotalMemory = (long)status.TotalPhys; snap.UsedMemory = (long)(status.TotalPhys - status.AvailPhys); }
            // Adds up the per-process shares, each of which is already divided by processor count.
            snap.TotalCpu = snap.Processes.Sum(x => x.CpuPercent);
            snap.Responding = snap.Processes.Count(x => x.Responding);
            // Saving happens inside the try, so a save failure is reported through Error.
            SettingsStore.SaveSnapshot(snap);
            Note($"Scanned {snap.Processes.Count} processes and {conns.Count} connections.");
        }
        catch (Exception e) { snap.Error = e.Message; }
        return snap;
    }
    /// <summary>
    /// Throws if the pid no longer exists, because the lookup sits outside any try. Signature and
    /// hash are filled in only when the main module path is readable and the file exists.
    /// </summary>
    public ProcessEvidence Evidence(int pid)
    {
        using var p = Process.GetProcessById(pid); string path = ""; string commandLine = ""; string user = "";
        try { path = p.MainModule?.FileName ?? ""; } catch { }
        commandLine = "Unavailable without a responsive Windows process metadata provider."; string sig = "Unavailable"; string cert = ""; string hash = "";
        // CreateFromSignedFile reads the Authenticode signer certificate and throws for unsigned
        // files. The hash is the SHA-256 of the file on disk as uppercase hex, and it is computed
        // even when the signature check fails.
        if (File.Exists(path)) { try { var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); sig = "Signed"; cert = c.GetNameInfo(X509NameType.SimpleName, false); } catch { sig = "Unsigned or unverifiable"; } using var sha = SHA256.Create(); using var s = File.OpenRead(path); hash = Convert.ToHexString(sha.ComputeHash(s)); }
        return new(pid, p.ProcessName, path, cert, sig, hash, commandLine, user, DateTime.Now);
    }
    public List<ModuleRow> Modules(int pid)
    {
        var rows = new List<ModuleRow>();
        // If enumeration fails part way, for example on access denied, the modules already added
        // are kept.
        using var p = Process.GetProcessById(pid); try { foreach (ProcessModule m in p.Modules) rows.Add(new(m.ModuleName, m.FileName, m.FileVersionInfo.FileVersion ?? "")); } catch { }
        return rows;
    }
    public async Task<(bool ok, string message)> Close(int pid)
    {
        // CloseMainWindow only posts a close request; when it returns false the process has no
        // main window, and that text is still recorded and returned with ok set to true.
        if (Protected(pid, TryName(pid), "")) return (false, "Protected or critical process blocked.");
        return await Action(pid, "Graceful close", p => p.CloseMainWindow() ? "Close requested" : "No closeable main window");
    }
    public async Task<(bool ok, string message)> Kill(int pid, bool tree)
    {
        // The name is looked up separately, so a process that has exited passes as unknown and
        // then fails in the lookup below.
        if (Protected(pid, TryName(pid), "")) return (false, "Protected or critical process blocked.");
        try
        {
            // When tree is true, descendants are ended too. The name is read before the kill, as an
            // exited process has none. The wait allows 8 seconds; a timeout is caught below and
            // recorded as Failed, although the kill has already been issued.
            using var p = Process.GetProcessById(pid); var name = p.ProcessName; p.Kill(tree); await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8)); Record(tree ? "Kill tree" : "Terminate", pid, name, "Complete", ""); return (true, "Process terminated.");
        }
        catch (Exception e) { Record(tree ? "Kill tree" : "Terminate", pid, TryName(pid), "Failed", e.Message); return (false, e.Message); }
    }
    public async Task<(bool ok, string message)> Suspend(int pid, bool resume)
    {
        if (Protected(pid, TryName(pid), "")) return (false, "Protected or critical process blocked.");
        try
        {
            // The native calls return an NTSTATUS where 0 means success; any other value becomes
            // an exception, and its hex status is returned as the message.
            using var p = Process.GetProcessById(pid); int r = resume ? NtResumeProcess(p.Handle) : NtSuspendProcess(p.Handle); if (r != 0) throw new InvalidOperationException($"Windows status 0x{r:X8}"); Record(resume ? "Resume" : "Suspend", pid, p.ProcessName, "Complete", ""); return (true, resume ? "Process resumed." : "Process suspended.");
        }
        catch (Exception e) { return (false, e.Message); }
    }
    public (bool ok, string message) Priority(int pid, string value)
    {
        if (Protected(pid, TryName(pid), "")) return (false, "Protected or critical process blocked.");
        // The value is matched case-insensitively against ProcessPriorityClass names, so "high"
        // sets High; an unknown name throws and its message is returned.
        try { using var p = Process.GetProcessById(pid); p.PriorityClass = Enum.Parse<ProcessPriorityClass>(value, true); Record("Priority", pid, p.ProcessName, "Complete", value); return (true, "Priority changed."); }
        catch (Exception e) { return (false, e.Message); }
    }
    public (bool ok, string message) Affinity(int pid, long mask)
    {
        // Each set bit allows one logical processor, so 0x3 allows processors 0 and 1. Zero or
        // negative masks are refused before any lookup.
        if (mask <= 0) return (false, "Affinity mask must be greater than zero.");
        if (Protected(pid, TryName(pid), "")) return (false, "Protected or critical process blocked.");
        try { using var p = Process.GetProcessById(pid); p.ProcessorAffinity = (nint)mask; Record("Affinity", pid, p.ProcessName, "Complete", $"0x{mask:X}"); return (true, "Affinity changed."); }
        catch (Exception e) { return (false, e.Message); }
    }
    /// <summary>
    /// Shared path for requests that do not end the process: it looks up the process, runs the
    /// delegate and records the delegate's text with the result Requested.
    /// </summary>
    async Task<(bool ok, string message)> Action(int pid, string name, Func<Process, string> run)
    {
        try
        {
            using var p = Process.GetProcessById(pid); var result = run(p); Record(name, pid, p.ProcessName, "Requested", result); await Task.CompletedTask; return (true, result);
        }
        catch (Exception e) { return (false, e.Message); }
    }
    /// <summary>
    /// Ids 0 to 4 cover the idle and System processes. Names are compared in lower case against the
    /// fixed list, and the tool's own process is always blocked.
    /// </summary>
    static bool Protected(int pid, string name, string path)
    {
        if (pid <= 4) return true;
        var n = name.ToLowerInvariant();
        return new[] { "system", "registry", "smss", "csrss", "wininit", "services", "lsass", "winlogon", "fontdrvhost", "dwm" }.Contains(n) || pid == Environment.ProcessId;
    }
    /// <summary>
    /// Returns unknown instead of throwing when the pid has exited or cannot be read.
    /// </summary>
    static string TryName(int pid) { try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch { return "unknown"; } }
    static void Record(string action, int pid, string name, string result, string detail) => SettingsStore.AddEvent(new(DateTime.Now, action, pid, name, result, detail));
    sealed record MetaRow(int Parent, string Command, string User);
    sealed class MetaDto { public int ProcessId { get; set; } public int ParentProcessId { get; set; } public string? CommandLine { get; set; } }

    /// <summary>
    /// Any failure, including bad JSON, yields an empty map, so the scan still runs with parent 0
    /// and empty command lines.
    /// </summary>
    static async Task<Dictionary<int, MetaRow>> Meta(CancellationToken ct)
    {
        var result = new Dictionary<int, MetaRow>();
        try
        {
            var (ok, text) = await Run("powershell.exe", @"-NoProfile -Command ""Get-CimInstance Win32_Process|Select ProcessId,ParentProcessId,CommandLine|ConvertTo-Json -Compress""");
            if (!ok || string.IsNullOrWhiteSpace(text)) return result;
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            List<MetaDto> rows;
            // ConvertTo-Json emits an array for several objects but a bare object for a single
            // one, so both shapes are handled.
            if (text.TrimStart().StartsWith("[")) rows = JsonSerializer.Deserialize<List<MetaDto>>(text, options) ?? [];
            else rows = [JsonSerializer.Deserialize<MetaDto>(text, options)!];
            // A later row with the same ProcessId overwrites an earlier one.
            foreach (var row in rows.Where(x => x is not null)) result[row.ProcessId] = new(row.ParentProcessId, row.CommandLine ?? "", "");
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Parses netstat -ano output. TCP lines have five columns ending in state and pid; UDP lines
    /// have no state, so their pid is taken from the last column.
    /// </summary>
    static async Task<List<ConnectionRow>> Connections(CancellationToken ct)
    {
        var rows = new List<ConnectionRow>();
        var (ok, text) = await Run("netstat.exe", "-ano");
        if (!ok) return rows;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim(); var c = Regex.Split(line, @"\s+"); if (c.Length < 4) continue;
            if (c[0].Equals("TCP", StringComparison.OrdinalIgnoreCase) && c.Length >= 5)
            {
                if (!int.TryParse(c[4], out var pid)) continue;
                rows.Add(new("TCP", c[1], c[2], c[3], pid, TryName(pid)));
            }
            else if (c[0].Equals("UDP", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(c[^1], out var pid)) continue;
                // UDP rows have no state, so an empty string takes its place.
                rows.Add(new("UDP", c[1], c.Length > 3 ? c[2] : "*", "", pid, TryName(pid)));
            }
        }
        return rows;
    }

    /// <summary>
    /// Starts both stream reads before waiting, so neither pipe can fill up and stall the child. A
    /// run longer than 12 seconds kills the process tree and returns false with a timeout message;
    /// otherwise ok means exit code 0, and text joins stdout and stderr.
    /// </summary>
    public static async Task<(bool ok, string text)> Run(string exe, string args)
    {
        try
        {
            using var p = new Process { StartInfo = new(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
            p.Start();
            var out_ = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(12)); }
            catch (TimeoutException) { try { p.Kill(true); } catch { } return (false, "Command timed out after 12 seconds: " + exe); }
            // The streams get 2 more seconds to drain after exit; a timeout here lands in the
            // outer catch.
            var stdout = await out_.WaitAsync(TimeSpan.FromSeconds(2)); var stderr = await err.WaitAsync(TimeSpan.FromSeconds(2));
            return (p.ExitCode == 0, stdout + stderr);
        }
        catch (Exception e) { return (false, e.Message); }
    }
    /// <summary>
    /// Field order and sizes follow the native MEMORYSTATUSEX layout, so they must not be
    /// reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MemoryStatus { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }
    /// <summary>
    /// Mirrors the native IO_COUNTERS layout that GetProcessIoCounters fills; only the read and
    /// write transfer counts are used.
    /// </summary>
    struct IoCounters { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
}
