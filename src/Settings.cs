/*
 * Holds user preferences with their defaults, plus a formatter that turns byte counts into
 * readable sizes. SettingsStore keeps settings, the action history and the last scan as JSON files
 * in a per-user data folder, and registers the program to start at sign-in.
 */
using System.IO;
using System.Text.Json;
namespace ProcessForgeUltimate;

public sealed class ForgeSettings
{
    public bool CloseToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AlwaysAdmin { get; set; }
    public bool OsdEnabled { get; set; }
    public bool PetEnabled { get; set; }
    public string PetCharacter { get; set; } = "Robot";
    public bool Monitor { get; set; } = true;
    public int RefreshSeconds { get; set; } = 3;
    public bool ShowSystem { get; set; } = true;
}
public static class Format
{
    public static string Bytes(long n)
    {
        string[] suffix = ["B", "KB", "MB", "GB", "TB"]; double value = n; int i = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches TB, so 1536 gives 1.5
        // KB; negative values stay in bytes.
        while (value >= 1024 && i < suffix.Length - 1) { value /= 1024; i++; }
        return $"{value:0.##} {suffix[i]}";
    }
}

public static class SettingsStore
{
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProcessForge Ultimate");
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static ForgeSettings Load() => Read<ForgeSettings>("settings.json") ?? new();
    public static void Save(ForgeSettings s) => Write("settings.json", s);
    /// <summary>
    /// The history is one JSON array, oldest first; each event is appended to it.
    /// </summary>
    public static List<ProcessEvent> LoadEvents() => Read<List<ProcessEvent>>("events.json") ?? [];
    public static void AddEvent(ProcessEvent e) { var all = LoadEvents(); all.Add(e); Write("events.json", all); }
    public static ProcessSnapshot? LoadSnapshot() => Read<ProcessSnapshot>("snapshot.json");
    public static void SaveSnapshot(ProcessSnapshot s) => Write("snapshot.json", s);
    /// <summary>
    /// Adds or removes the current user's Run entry that starts the dashboard hidden with --startup.
    /// </summary>
    public static void SetStartup(bool on)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue("ProcessForge Ultimate", $"\"{Environment.ProcessPath}\" --startup"); else key.DeleteValue("ProcessForge Ultimate", false);
    }
    /// <summary>
    /// A missing or unreadable file gives null, so callers fall back to their defaults.
    /// </summary>
    static T? Read<T>(string name) { try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(DataDirectory, name))); } catch { return default; } }
    static void Write<T>(string name, T value) { Directory.CreateDirectory(DataDirectory); File.WriteAllText(Path.Combine(DataDirectory, name), JsonSerializer.Serialize(value, Options)); }
}
