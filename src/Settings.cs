/*
 * Holds user preferences with their defaults, plus a formatter that turns byte counts into
 * readable sizes.
 */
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
