/*
 * One test a job through CliHost.RunAsync, as a user types it, reading the JSON it prints and its
 * exit code; then the guards the state-changing commands rest on. Every process a test starts is
 * ended when the test is done.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ProcessForgeUltimate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace ProcessForgeUltimate.Tests;

/// <summary>
/// xUnit creates a new instance for each test and disposes it afterwards, so each test's processes
/// are ended when that test finishes.
/// </summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Holds the processes this test started, for Dispose to end.
    /// </summary>
    readonly List<Process> started = [];

    /// <summary>
    /// Console.Out is swapped for a StringWriter to capture the printed JSON. It is restored in the
    /// finally block, even if RunAsync throws. Console.Out is shared by the whole process, which is
    /// why test parallelization is switched off for the assembly.
    /// </summary>
    static async Task<(int code, JsonElement json)> Cli(params string[] args)
    {
        var outWriter = new StringWriter(); var original = Console.Out; Console.SetOut(outWriter);
        int code; try { code = await CliHost.RunAsync(args); } finally { Console.SetOut(original); }
        var text = outWriter.ToString();
        // With no output, the result is a default JsonElement, and calling GetProperty on it
        // throws. Clone gives an element that does not depend on the parsed document.
        return (code, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }
    /// <summary>
    /// UseShellExecute = false starts the program directly, as a child of the test process. The
    /// list test relies on this for its ParentPid check.
    /// </summary>
    Process Start(string file, string args) { var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!; started.Add(p); return p; }
    /// <summary>
    /// A sixty-second sleep gives a long-lived target that Dispose ends.
    /// </summary>
    Process Sleeper() => Start("sleep", "60");
    /// <summary>
    /// For a process that is not the test's own child: a zombie counts as ended; waits up to five
    /// seconds for the process to go.
    /// </summary>
    static bool Alive(int pid)
    {
        // Polls every 50 ms. The state letter comes after the last ')' in /proc/pid/stat, because
        // the command name in parentheses may itself contain spaces or ')'. For example, "123
        // (sleep) Z 1" splits to " Z 1", which trims to 'Z'. A missing file raises an IOException
        // and also counts as ended.
        for (var until = DateTime.Now.AddSeconds(5); DateTime.Now < until; Thread.Sleep(50))
            try { if (File.ReadAllText($"/proc/{pid}/stat").Split(')')[^1].Trim()[0] == 'Z') return false; } catch (IOException) { return false; }
        return true;
    }
    /// <summary>
    /// Kill(true) ends the whole tree. Errors are ignored because the test may already have ended
    /// the process.
    /// </summary>
    public void Dispose() { foreach (var p in started) { try { p.Kill(true); } catch { } p.Dispose(); } }

    [Fact]
    public async Task Help_lists_the_commands()
    {
        var (code, json) = await Cli("help");
        Assert.Equal(0, code);
        Assert.Contains(json.GetProperty("commands").EnumerateArray(), x => x.GetString() == "kill-tree");
    }

    [Fact]
    public async Task Status_reports_this_machines_memory()
    {
        var (code, json) = await Cli("status");
        Assert.Equal(0, code);
        Assert.Equal("", json.GetProperty("Error").GetString());
        Assert.True(json.GetProperty("processes").GetInt32() > 0);
        Assert.InRange(json.GetProperty("memoryUsed").GetInt64(), 1, json.GetProperty("memoryTotal").GetInt64());
    }

    [Fact]
    public async Task List_carries_parent_and_command_line()
    {
        var p = Start("sleep", "61");
        var (code, json) = await Cli("list");
        Assert.Equal(0, code);
        var row = json.EnumerateArray().Single(x => x.GetProperty("Pid").GetInt32() == p.Id);
        // The parent is this test process, because Start launches the program directly.
        Assert.Equal(Environment.ProcessId, row.GetProperty("ParentPid").GetInt32());
        // The expected command line is the file and its arguments joined by a space.
        Assert.Equal("sleep 61", row.GetProperty("CommandLine").GetString());
    }

    [Fact]
    public async Task Connections_name_the_owner_of_a_listener()
    {
        // Port 0 lets the operating system pick a free port, and the row is then found by the port
        // actually bound.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        try
        {
            var (code, json) = await Cli("connections");
            Assert.Equal(0, code);
            var row = json.EnumerateArray().Single(x => x.GetProperty("Local").GetString() == $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            Assert.Equal(("TCP", "LISTENING", Environment.ProcessId, Process.GetCurrentProcess().ProcessName), (row.GetProperty("Protocol").GetString(), row.GetProperty("State").GetString(), row.GetProperty("Pid").GetInt32(), row.GetProperty("Process").GetString()));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Inspect_hashes_the_executable()
    {
        var p = Sleeper();
        var (code, json) = await Cli("inspect", "--pid", p.Id.ToString());
        Assert.Equal(0, code);
        var path = json.GetProperty("Path").GetString()!;
        // Convert.ToHexString gives uppercase hex, so the reported hash must be uppercase SHA-256
        // of the file at the reported path.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), json.GetProperty("Sha256").GetString());
        Assert.Equal("Unsigned or unverifiable", json.GetProperty("Signature").GetString());
    }

    [Fact]
    public async Task Modules_include_the_executable()
    {
        var p = Sleeper();
        var (code, json) = await Cli("modules", "--pid", p.Id.ToString());
        Assert.Equal(0, code);
        Assert.Contains(json.EnumerateArray(), x => x.GetProperty("Path").GetString() == p.MainModule!.FileName);
    }

    [Fact]
    public async Task Close_requests_without_ending_a_windowless_process()
    {
        var p = Sleeper();
        var (code, json) = await Cli("close", "--pid", p.Id.ToString());
        Assert.Equal(0, code);
        // The command's result is printed as a tuple, and its message is in Item2.
        Assert.Equal("No closeable main window", json.GetProperty("Item2").GetString());
        // Checks that close does not end a process that has no window.
        Assert.False(p.HasExited);
    }

    [Fact]
    public async Task Kill_ends_the_process()
    {
        var p = Sleeper();
        var (code, json) = await Cli("kill", "--pid", p.Id.ToString(), "--yes");
        Assert.Equal(0, code);
        Assert.Equal("Process terminated.", json.GetProperty("Item2").GetString());
        // Waits up to five seconds, since the process may not be gone the moment the command
        // returns.
        Assert.True(p.WaitForExit(5000));
    }

    [Fact]
    public async Task Kill_tree_ends_the_children_too()
    {
        // bash runs sleep in the background and waits for it, so the target has exactly one child.
        var p = Start("bash", "-c \"sleep 62 & wait\"");
        var child = 0;
        // Tries up to 100 times, 20 ms apart (about two seconds). The children file is empty until
        // the background child exists, so TryParse leaves child at 0 until then.
        for (var i = 0; i < 100 && child == 0; i++, Thread.Sleep(20)) int.TryParse(File.ReadAllText($"/proc/{p.Id}/task/{p.Id}/children").Trim(), out child);
        var (code, _) = await Cli("kill-tree", "--pid", p.Id.ToString(), "--yes");
        Assert.Equal(0, code);
        Assert.True(p.WaitForExit(5000));
        // The sleep is bash's child, not the test's, so Alive is used, and a zombie left behind
        // counts as ended.
        Assert.False(Alive(child));
    }

    [Fact]
    public async Task Priority_sets_the_class()
    {
        var p = Sleeper();
        var (code, _) = await Cli("priority", "--pid", p.Id.ToString(), "--value", "BelowNormal", "--yes");
        Assert.Equal(0, code);
        // Refresh drops the cached process data, so the priority is read again.
        p.Refresh(); Assert.Equal(ProcessPriorityClass.BelowNormal, p.PriorityClass);
    }

    [Fact]
    public async Task Affinity_sets_the_mask()
    {
        var p = Sleeper();
        // The mask is given in hex; 0x1 allows the first processor only.
        var (code, _) = await Cli("affinity", "--pid", p.Id.ToString(), "--mask", "0x1", "--yes");
        Assert.Equal(0, code);
        p.Refresh(); Assert.Equal(1, (long)p.ProcessorAffinity);
    }

    [Fact]
    public async Task Snapshot_writes_the_scan_to_the_file()
    {
        // The GUID folder does not exist beforehand, so a passing test also shows that the command
        // creates it. The folder is deleted at the end.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "snap.json");
        var (code, json) = await Cli("snapshot", "--output", file);
        Assert.Equal(0, code);
        Assert.Equal(file, json.GetProperty("path").GetString());
        Assert.NotEmpty(JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("Processes").EnumerateArray());
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    [Fact]
    public async Task Compare_lists_a_process_started_since_the_last_scan()
    {
        // The first scan gives the baseline that compare measures against.
        await Cli("status");
        var p = Sleeper();
        var (code, json) = await Cli("compare");
        Assert.Equal(0, code);
        Assert.Contains(json.GetProperty("started").EnumerateArray(), x => x.GetProperty("Pid").GetInt32() == p.Id);
    }

    [Fact]
    public async Task History_shows_the_action_just_taken()
    {
        var p = Sleeper();
        await Cli("priority", "--pid", p.Id.ToString(), "--value", "Idle", "--yes");
        var (code, json) = await Cli("history");
        Assert.Equal(0, code);
        // Assumes the priority change just made is the newest history entry.
        var last = json.EnumerateArray().Last();
        Assert.Equal(("Priority", p.Id, "Idle"), (last.GetProperty("Action").GetString(), last.GetProperty("Pid").GetInt32(), last.GetProperty("Detail").GetString()));
    }

    [Fact]
    public async Task Monitor_once_writes_the_service_status()
    {
        // The data directory is the temporary folder set up by StoreTests' module initializer.
        var file = Path.Combine(SettingsStore.DataDirectory, "service-status.json");
        var (code, json) = await Cli("monitor", "--once");
        Assert.Equal(0, code);
        Assert.True(json.GetProperty("once").GetBoolean());
        Assert.True(JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("memoryTotal").GetInt64() > 0);
    }

    [Fact]
    public async Task State_changes_without_yes_exit_1_and_change_nothing()
    {
        var p = Sleeper(); var pid = p.Id.ToString();
        // The last row is written as new[] so the array has a string[] element type, which gives
        // the other collection expressions their type.
        foreach (var args in new[] { ["kill", "--pid", pid], ["kill-tree", "--pid", pid], ["suspend", "--pid", pid], ["resume", "--pid", pid], ["priority", "--pid", pid, "--value", "Idle"], new[] { "affinity", "--pid", pid, "--mask", "0x1" } })
            Assert.Equal(1, (await Cli(args)).code);
        // Nothing changed: the process still runs and its priority is still Normal.
        p.Refresh(); Assert.False(p.HasExited); Assert.Equal(ProcessPriorityClass.Normal, p.PriorityClass);
    }

    [Fact]
    public async Task Dry_run_exits_0_and_changes_nothing()
    {
        var p = Sleeper();
        var (code, json) = await Cli("kill-tree", "--pid", p.Id.ToString(), "--dry-run");
        Assert.Equal(0, code);
        Assert.True(json.GetProperty("dryRun").GetBoolean());
        Assert.False(p.HasExited);
    }

    [Fact]
    public async Task Bad_requests_are_refused_with_exit_1()
    {
        var p = Sleeper(); var pid = p.Id.ToString();
        // A missing --pid is refused with --yes and with --dry-run alike.
        Assert.Equal(1, (await Cli("kill", "--yes")).code);
        Assert.Equal(1, (await Cli("kill", "--dry-run")).code);
        Assert.Equal("Affinity mask must be greater than zero.", (await Cli("affinity", "--pid", pid, "--mask", "0", "--yes")).json.GetProperty("Item2").GetString());
        // A priority name that is not a valid class is refused with exit code 1.
        Assert.Equal(1, (await Cli("priority", "--pid", pid, "--value", "Turbo", "--yes")).code);
        Assert.False(p.HasExited);
    }

    [Fact]
    public async Task Protected_and_own_processes_are_refused()
    {
        // Both a fixed low pid and the test's own pid must be refused with the same message.
        foreach (var pid in new[] { 4, Environment.ProcessId })
        {
            var (code, json) = await Cli("kill-tree", "--pid", pid.ToString(), "--yes");
            Assert.Equal(1, code);
            Assert.Equal("Protected or critical process blocked.", json.GetProperty("Item2").GetString());
        }
    }
}
