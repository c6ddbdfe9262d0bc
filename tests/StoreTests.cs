/*
 * SettingsStore's files and their defaults, and the byte formatter. The module initializer points
 * the per-user data folder at a temporary one for the whole run, so no test touches the real one.
 */
using System.Runtime.CompilerServices;
using ProcessForgeUltimate;
using Xunit;
namespace ProcessForgeUltimate.Tests;

public sealed class StoreTests
{
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("processforge-tests").FullName);

    [Fact]
    public void Missing_or_unreadable_files_give_defaults_and_settings_survive_a_save()
    {
        if (Directory.Exists(SettingsStore.DataDirectory)) Directory.Delete(SettingsStore.DataDirectory, true);
        Assert.Equal(3, SettingsStore.Load().RefreshSeconds);
        Assert.Empty(SettingsStore.LoadEvents());
        Assert.Null(SettingsStore.LoadSnapshot());
        SettingsStore.Save(new ForgeSettings { PetCharacter = "Cyberfox", RefreshSeconds = 9, CloseToTray = false });
        var loaded = SettingsStore.Load();
        Assert.Equal(("Cyberfox", 9, false), (loaded.PetCharacter, loaded.RefreshSeconds, loaded.CloseToTray));
        File.WriteAllText(Path.Combine(SettingsStore.DataDirectory, "settings.json"), "{ not json");
        Assert.Equal("Robot", SettingsStore.Load().PetCharacter);
    }

    [Fact]
    public void Bytes_switch_unit_at_1024()
    {
        Assert.Equal("1023 B", Format.Bytes(1023));
        Assert.Equal("1 KB", Format.Bytes(1024));
    }
}
